/*
 * A DNS question holding name, type and class. Two constructors take the same values in different
 * orders; only the name-first one defaults type to A and class to INET.
 */
namespace Communication.Interfaces.DNS.Query
{
  public class Question
  {
    public string Name;
    public DnsType Type;
    public DnsClass Class;
    public Question()
    {
    }
    public Question(
      string name,
      DnsType type = DnsType.A,
      DnsClass cls = DnsClass.INET)
    {
      this.Type = type;
      this.Class = cls;
      this.Name = name;
    }
    public Question(
      DnsType type,
      DnsClass cls,
      string name)
    {
      this.Type = type;
      this.Class = cls;
      this.Name = name;
    }
    /// <summary>
    /// For example, a question for example.com of type A prints as "Question(example.com, A)".
    /// </summary>
    public override string ToString() => this.GetType().Name + "(" + Name + ", " + Type.ToString() + ")";
  }
}
