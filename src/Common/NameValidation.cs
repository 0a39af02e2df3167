namespace Common;

using System.Text.RegularExpressions;

/// <summary>
/// Checks of names given by users, peers and configuration. Each returns false for null.
/// </summary>
public static class NameValidation
{
    private const string Label = "[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?";
    private const string HostName = @"(?=.{1,253}\z)(?:" + Label + @"\.)+[A-Za-z](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?";

    private static readonly Regex _identifier = new(@"^[A-Za-z_][A-Za-z0-9_]*\z");
    private static readonly Regex _hostname = new("^" + HostName + @"\z");
    private static readonly Regex _emailname = new(@"^[A-Za-z0-9_%+-]+(?:\.[A-Za-z0-9_%+-]+)*@(?=[^@]*\z)" + HostName + @"\z");
    private static readonly Regex _filename = new(@"^(?!\.{1,2}\z)[^\x00-\x1F""*/:<>?\\|]+\z");
    private static readonly Regex _displayname = new(@"^[\p{L}\p{N}](?:[\p{L}\p{M}\p{N}.,'&()_-]| (?! |\z))*\z");
    private static readonly Regex _dashedstring = new(@"^[A-Za-z0-9]+(?:-[A-Za-z0-9]+)*\z");
    private static readonly Regex _base32identifier = new(@"^[A-Za-z2-7]+\z");

    /// <summary>
    /// A C-style identifier: a letter or '_', then letters, digits and '_'.
    /// </summary>
    public static bool ValidateIdentifier(this string argument) => IsMatch(_identifier, argument);

    /// <summary>
    /// A qualified DNS host name: at least two dot-separated labels of letters, digits and
    /// inner '-', each up to 63 characters, 253 in all; the last label starts with a letter, so
    /// "localhost", "*.example.com" and "10.0.0.1" are not host names.
    /// </summary>
    public static bool ValidateHostName(this string argument) => IsMatch(_hostname, argument);

    /// <summary>
    /// An e-mail address: a dot-separated local part of letters, digits and _%+-, '@' and a
    /// qualified host name.
    /// </summary>
    public static bool ValidateEmailName(this string argument) => IsMatch(_emailname, argument);

    /// <summary>
    /// A single file name, the same on every platform: no path separator, none of :*?"&lt;&gt;|,
    /// no control character, and neither "." nor "..", so it cannot leave its directory.
    /// </summary>
    public static bool ValidateFileName(this string argument) => IsMatch(_filename, argument);

    /// <summary>
    /// A name to show to people: letters, digits, marks, single inner spaces and .,'&amp;()_-,
    /// starting with a letter or digit. Encoded words, quotes and folded lines are not.
    /// </summary>
    public static bool ValidateDisplayName(this string argument) => IsMatch(_displayname, argument);

    /// <summary>
    /// Words of letters and digits joined by single dashes, e.g. "original-repository".
    /// </summary>
    public static bool ValidateDashedString(this string argument) => IsMatch(_dashedstring, argument);

    /// <summary>
    /// Base32 text (A-Z and 2-7, either case), as the session identifiers are.
    /// </summary>
    public static bool ValidateBase32Identifier(this string argument) => IsMatch(_base32identifier, argument);

    /// <summary>
    /// A name qualified by a domain: an e-mail address or a qualified host name.
    /// </summary>
    public static bool IsQualifiedName(this string argument) => argument.ValidateEmailName() || argument.ValidateHostName();

    private static bool IsMatch(Regex regex, string argument) => argument != null && regex.IsMatch(argument);
}
