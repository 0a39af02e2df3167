/*
 * Builds the SQL compiler on first access to Parser and keeps that one instance. It is created
 * with this engine through SQLCompilerFactory, and its environment variable requests are routed to
 * the subclass's handler.
 */
using System;

using SQL2DB;
using SQL2DB.Parser;
using SQL2DB.Interop;
using SQL2DB.Interfaces;

namespace SQL2DB.Engine.Implementation
{
  using static Engine00Abstract;

  // INTERFACE WITH THE CLIENTS (API) ============================
  //
  internal abstract class Engine06Parser : Engine05Schema
  {
    readonly Lazy<ISQLCompiler> _parser;

    protected Engine06Parser()
    {
      _parser = new Lazy<ISQLCompiler>(() => CreateParser());
    }

    public sealed override ISQLCompiler Parser { get { return _parser.Value; } }

    protected abstract void OnEnvironmentVariableRequested(object sender, SQL2DB.Language.SQLParserVariableEventArgs e);

    ISQLCompiler CreateParser()
    {
      var result = new SQLCompilerFactory().CreateParser(this);

      // Subscribed before the instance is returned, so the subclass answers all of its variable
      // requests.
      result.EnvironmentVariableRequested += OnEnvironmentVariableRequested;

      return result;
    }
  }
}
