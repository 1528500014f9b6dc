/*
 * Licence check outcomes, from not checked through valid but expiring soon.
 */
namespace Bralavia.Architecture.DataAccess.WGDB.Enums
{
  public enum LicenseStatus
  {
    NotChecked,
    Invalid,
    NotAuthorized,
    Expired,
    Valid,
    ValidExpiresSoon
  } // LicenseStatus
}
