/*
 * Adjusts the process console through kernel32 calls: it turns on virtual terminal processing for
 * standard output, and installs or removes a pair of control-key hooks. EnableControlBreakHandler
 * registers both a native console control handler and a Console.CancelKeyPress handler. A static
 * flag tracks installation, so repeated calls with the same argument do nothing.
 */
namespace Common.Shell
{
  #region Namespaces

  using System;
  using System.Runtime.InteropServices;

  #endregion

  /// <summary>
  ///   Encapsualtes marginal operations on the console that
  ///   consoles ask us to do.
  /// </summary>
  public static class ConsoleSetup
  {
    #region P/Invoke Interface Declarations

    /// <summary>
    /// Win32 selector passed to GetStdHandle to get the standard output handle.
    /// </summary>
    private const int STD_OUTPUT_HANDLE = -11;
    /// <summary>
    /// Mode bit that is OR-ed into the current console mode, so the other mode bits are kept.
    /// </summary>
    private const int ENABLE_VIRTUAL_TERMINAL_PROCESSING = 4;
    private delegate Boolean ConsoleCtrlDelegate(int ctrlType);
    /// <summary>
    /// Held in a static field so the delegate handed to native code stays reachable while it is
    /// registered; a temporary delegate could be garbage-collected while the OS still calls it.
    /// </summary>
    private static ConsoleCtrlDelegate _handler = ControlControlBreakHandler;

    [DllImport("kernel32.dll",CharSet = CharSet.Unicode)]
    static extern bool GetConsoleMode(
      IntPtr hConsoleHandle,out int mode);

    [DllImport("kernel32.dll",CharSet = CharSet.Unicode)]
    static extern bool SetConsoleMode(
      IntPtr hConsoleHandle,int mode);

    [DllImport("kernel32.dll",CharSet = CharSet.Unicode,SetLastError = true)]
    static extern IntPtr GetStdHandle(int nStdHandle);

    [DllImport("Kernel32")]
    static extern Boolean SetConsoleCtrlHandler(ConsoleCtrlDelegate handler,Boolean add);

    #endregion

    #region Implementation

    public static void EnableVirtualTerminalProcessing()
    {
      // enable virtual terminal processing.
      var handle = GetStdHandle(STD_OUTPUT_HANDLE);

      // When standard output is not a console, GetConsoleMode fails and the mode is left
      // untouched.
      if (!GetConsoleMode(handle,out var mode))
      {
        // unable to get standard output console mode.
        return;
      }

      // Adds the flag to the existing mode rather than replacing it.
      SetConsoleMode(handle,mode | ENABLE_VIRTUAL_TERMINAL_PROCESSING);
    }

    public static void EnableControlBreakHandler(bool enable = true)
    {
      // Installs only on the first enabling call; a second EnableControlBreakHandler(true) finds
      // the flag set and matches neither branch.
      if (!_controlbreakinstalled && enable)
      {
        // The flag is set before native registration, so a failed SetConsoleCtrlHandler still
        // counts as installed and CancelKeyPress is still hooked.
        _controlbreakinstalled = true;

        if (!SetConsoleCtrlHandler(_handler,true))
        {
          Log.Warning("SetConsoleCtrlHandler was not successful.");
        }

        Console.CancelKeyPress += OnConsoleCancelKeyPress;
      }
      else if (_controlbreakinstalled && !enable)
      {
        SetConsoleCtrlHandler(_handler,false);
        Console.CancelKeyPress -= OnConsoleCancelKeyPress;
        _controlbreakinstalled = false;
      }
    }

    static bool _controlbreakinstalled = false;

    /// <summary>
    /// Returning false passes the signal on to the next handler in the chain, so this handler only
    /// logs the control type.
    /// </summary>
    private static Boolean ControlControlBreakHandler(int ctrlType)
    {
      Log.Warning("@ControlControlBreakHandler type {0}",ctrlType);

      // We shall always let other services to process the input
      return false;
    }

    /// <summary>
    /// Setting e.Cancel keeps the process running after Ctrl+C or Ctrl+Break; the key press is only
    /// logged.
    /// </summary>
    private static void OnConsoleCancelKeyPress(object sender,ConsoleCancelEventArgs e)
    {
      if (e.SpecialKey == ConsoleSpecialKey.ControlBreak)
      {
        Log.Warning("W5258-04: Ctrl-Break intercepted!");
        e.Cancel = true;
      }
      else if (e.SpecialKey == ConsoleSpecialKey.ControlC)
      {
        Log.Warning("W5258-04: Ctrl-C intercepted!");
        e.Cancel = true;
      }
    }

    #endregion
  }
}
