/*
 * Classifies a node guard's initial disposition; the nonzero values are distinct powers of two.
 */
namespace BRIVOTEC.Contingent;

public enum GuardDisposition
{
    Unspecified = 0,
    KnownMember = 1,
    Self = 2,
    ServiceDirectory = 4
}
