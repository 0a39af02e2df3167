/*
 * Declares two timestamps: an incarnation time and a change time.
 */
using System;

namespace DORLERIA.Content {
  public interface IProvideChangeTime {
    DateTime Incarnation { get; }
    DateTime ChangeTime { get; }
  }
}
