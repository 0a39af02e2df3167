// Stand-in for the wallet console of another product (assembly vxcoin.console, type
// VXCOIN.Utilities.VxShellWallet), which the shell's vx-console command loads and which cannot be
// had here. It is an empty wallet: it holds no accounts, and answers the console's commands from
// that (empty) account list. Only the members the command calls are here.
using DORLERIA.Shell.Abstract;

namespace VXCOIN.Utilities
{
    public class VxShellWallet
    {
        private readonly Dictionary<string, decimal> _accounts = new Dictionary<string, decimal>();

        /// <summary>
        /// The wallet service the console would talk to; an empty wallet never calls it.
        /// </summary>
        public string DefaultSchemeURI { get; set; }

        public override string ToString() => "VxShellWallet(empty, " + (DefaultSchemeURI ?? "-") + ")";

        /// <summary>
        /// Reads wallet commands from the console until exit, quit or the end of input.
        /// </summary>
        public void RunInteractive(IInstructionContext ic)
        {
            ic.Print("vx wallet console (empty wallet), commands: accounts, balance [account], exit");
            string line;
            while (null != (line = Console.ReadLine()))
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                switch (words[0])
                {
                    case "exit":
                    case "quit":
                        return;
                    case "accounts":
                        ic.Print(_accounts.Count + " account(s)" + string.Concat(_accounts.Keys.Select(k => "\n  " + k)));
                        break;
                    case "balance":
                        if (words.Length > 1 && !_accounts.ContainsKey(words[1]))
                            ic.Print("account '" + words[1] + "' not found.", Common.LogSeverity.error);
                        else
                            ic.Print("balance: " + (words.Length > 1 ? _accounts[words[1]] : _accounts.Values.Sum()));
                        break;
                    default:
                        ic.Print("command '" + words[0] + "' not supported.", Common.LogSeverity.error);
                        break;
                }
            }
        }
    }
}
