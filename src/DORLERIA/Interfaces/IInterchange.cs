/*
 * Declares an interchange endpoint with anchor bytes and a location.
 */
namespace DORLERIA.Interfaces {
  public interface IInterchange {
    byte[] Anchor { get; }
    string Location { get; }
  }
}
