/*
 * Holds the first row of a registration procedure, as filled in by
 * DORLERIADatabaseWriter.ExecuteRegistration.
 */
using System;

namespace DORLERIA.Database.Results
{
  public class RegistrationResult
  {
    public int Tag;
    public int ID;
    public RegistrationDisposition Disposition;
    public DateTime IncarnationTime;
    public DateTime ChangeTime;
  }
}
