using System;
using Common;
using Common.Logging;

namespace DORLERIA.Shell
{
    public partial class DORLERIAShellProgram
    {
        /// <summary>
        /// The start of the shell program (aonsh): every print goes through the log, so the console
        /// follower is attached before the program is created.
        /// </summary>
        public static int Main(string[] args)
        {
            LogContext.Default.AddFollower(new ConsoleLogFollower());

            int result;
            using var program = new DORLERIAShellProgram();
            try
            {
                result = program.Run(args);
            }
            catch (Exception error)
            {
                Log.CreateError()
                    .WithHeader("E4933-02: DORLERIA Shell Program failed:\n" + error.ToSummaryString())
                    .WithExceptionData(error)
                    .Submit();

                result = 7;
            }

            return result;
        }
    }
}
