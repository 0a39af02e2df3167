namespace Common.Shell
{
  #region Namespaces

  using System;
  using System.IO;
  using System.Linq;
  using System.Threading.Tasks;

  #endregion

  /// <summary>
  ///   Prompts and boxes of an interactive console dialog: a request shows a header, a
  ///   description and a list of options, then reads one line after the label. CTRL-C while
  ///   a line is read cancels the request, and so does the end of the input, once.
  /// </summary>
  public class InteractiveConsoleHelper
  {
    #region Nested Types

    public class InputParameters
    {
      public string Header;
      public string Description;
      public string[] Options;
      public string Label;
    }

    public class InputResult
    {
      public string Text;
      public bool WasCancelled;
    }

    #endregion

    #region Properties

    private bool _endofinput;

    /// <summary>The console input and output; the process console unless set otherwise.</summary>
    public TextReader Input { get; set; }
    public TextWriter Output { get; set; }

    private TextReader In => Input ?? Console.In;
    private TextWriter Out => Output ?? Console.Out;

    #endregion

    #region Methods

    public Task<InputResult> InputRequest(InputParameters parameters)
    {
      return Task.Run(() =>
      {
        var o = Out;

        if (!string.IsNullOrEmpty(parameters.Header))
        {
          o.WriteLine();
          o.WriteLine(parameters.Header);
          o.WriteLine(new string('-', parameters.Header.Length));
        }

        if (!string.IsNullOrEmpty(parameters.Description))
        {
          o.WriteLine(parameters.Description);
        }

        foreach (var option in parameters.Options ?? new string[0])
        {
          o.WriteLine("  " + option);
        }

        o.Write(parameters.Label ?? "> ");
        o.Flush();

        // CTRL-C ends the request instead of the process while a line is read.
        var cancelled = false;
        ConsoleCancelEventHandler handler = (sender, e) => { e.Cancel = true; cancelled = true; };
        Console.CancelKeyPress += handler;
        try
        {
          var text = In.ReadLine();
          var ended = false;
          if (text == null)
          {
            o.WriteLine();
            // The end of the input cancels the request that meets it; later requests get no
            // text, so that menus take their default choice (which quits).
            ended = !_endofinput;
            _endofinput = true;
          }
          return new InputResult { Text = text, WasCancelled = cancelled || ended };
        }
        finally
        {
          Console.CancelKeyPress -= handler;
        }
      });
    }

    /// <summary>Prints the text in a frame with the title on its top line.</summary>
    public Task PrintBox(string text, string title = null, LogSeverity severity = LogSeverity.information)
    {
      var lines = (text ?? "").Replace("\r", "").Split('\n');
      var width = Math.Max(lines.Max(l => l.Length), (title ?? "").Length + 2);
      var top = title == null ? new string('-', width + 2) : "- " + title + " " + new string('-', width - title.Length - 1);
      var o = Out;

      lock (o)
      {
        var color = Console.ForegroundColor;
        var colored = Output == null && severity switch
        {
          LogSeverity.error => SetColor(ConsoleColor.Red),
          LogSeverity.warning => SetColor(ConsoleColor.Yellow),
          LogSeverity.success => SetColor(ConsoleColor.Green),
          LogSeverity.highlight => SetColor(ConsoleColor.Cyan),
          _ => false,
        };

        o.WriteLine();
        o.WriteLine("+" + top + "+");
        foreach (var line in lines)
        {
          o.WriteLine("| " + line.PadRight(width) + " |");
        }
        o.WriteLine("+" + new string('-', width + 2) + "+");

        if (colored)
        {
          Console.ForegroundColor = color;
        }
      }

      return Task.CompletedTask;
    }

    private static bool SetColor(ConsoleColor color)
    {
      Console.ForegroundColor = color;
      return true;
    }

    #endregion
  }
}
