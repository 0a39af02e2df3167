/*
 * Quota request kinds, including voucher setup, push and inquiry.
 */
namespace DRATAVEL.Data
{
    public enum QuotaAction
    {
        Inquire = 0,
        Upgrade = 1,
        Assign = 2,
        VoucherSetup = 3,
        VoucherPush = 4,
        VoucherInquiry = 5
    }
}
