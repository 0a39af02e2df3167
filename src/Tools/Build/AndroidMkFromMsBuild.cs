/*
 * Turns an MSBuild C++ project into a jni/android.mk file. It takes each ClCompile Include as a
 * source path prefixed with "../", and the distinct directories of the ClInclude Includes, with
 * backslashes turned into forward slashes. It then reads an embedded text template, fills in the
 * sources and includes placeholders, and writes the result under the project's Destination
 * directory.
 */
using Common;
using System;
using System.IO;
using System.Linq;

namespace Tools.Build
{
  public class AndroidMkFromMsBuild
  {
    public static void GenerateAndroidJni(MsBuildProjectLoader project)
    {
      var doc = project.DOM;
      var nsmgr = project.DOM.NSMGR;

      var includes = new System.Collections.Generic.HashSet<string>();
      var sources = new System.Collections.Generic.List<string>();

      foreach (System.Xml.XmlElement element in doc.SelectNodes("//z:ClCompile[@Include]", nsmgr))
      {
        var provided = element.GetAttribute("Include");
        sources.Add("../" + NormalizePath(provided));
      }

      foreach (System.Xml.XmlElement element in doc.SelectNodes("//z:ClInclude[@Include]", nsmgr))
      {
        var provided = element.GetAttribute("Include");
        // Only the header's directory is kept, and the HashSet drops duplicates. A header with no
        // directory part gives an empty string and is skipped.
        provided = System.IO.Path.GetDirectoryName(NormalizePath(provided));

        if (!string.IsNullOrEmpty(provided))
        {
          includes.Add(provided);
        }
      }

      var rx = new System.Text.RegularExpressions.Regex(@"\#\(([\w\-_]+)\)");
      var txt = ReadTemplateText();

      // The pattern matches "#(NAME)". Names other than the two handled below are returned
      // unchanged.
      txt = rx.Replace(txt, m => 
      {
        switch (m.Groups[1].Value)
        {
          case "R4472_SOURCES": return "\\\r\n   " + sources.ToSeparatorList(" \\\r\n   ");
          case "R4472_INCLUDES": return "\\\r\n   " + includes.Select(TranslateIncludePath).ToSeparatorList(" \\\r\n   ");
          default: break;
        }

        return m.Value;
      });
      
      var filename = project.Destination;
      filename = System.IO.Path.Combine(filename, "jni");
      System.IO.Directory.CreateDirectory(filename);

      filename = System.IO.Path.Combine(filename, "android.mk");
      System.IO.File.WriteAllText(filename, txt);

      Log.Information("M4472-01: generated {0}.", filename.Quote());
    }

    /// <summary>
    /// For example, "src\inc" becomes "$(LOCAL_PATH)/../src/inc".
    /// </summary>
    static string TranslateIncludePath(string path) => "$(LOCAL_PATH)/../" + NormalizePath(path);

    private static string NormalizePath(string filename)
    {
        return filename.Replace('\\', '/');
    }

    private static string ReadTemplateText()
    {
      var asm = typeof(AndroidMkFromMsBuild).Assembly;

      using (var resourceStream = asm.GetResourceStream("AndroidMkTemplate.txt"))
      using (var reader = new StreamReader(resourceStream))
      {
        return reader.ReadToEnd();
      }
    }
  }
}
