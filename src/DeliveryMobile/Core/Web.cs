namespace DeliveryMobile
{
    /// <summary>
    /// Константы HTTP
    /// </summary>
    public static class Web
    {
        public const string METHOD_POST = "POST";
    }
}
