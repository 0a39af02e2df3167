namespace BRIVOTEC.Storage.Abstract
{
    /// <summary>
    /// Values of <see cref="StorageActionResult.Status" />.
    /// </summary>
    public static class ResultStatus
    {
        public const int Successful = 0;
    }
}
