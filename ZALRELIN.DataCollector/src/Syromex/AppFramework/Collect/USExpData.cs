namespace Syromex.AppFramework.Collect
{
    using System;
    using Syromex.CBS;
    using Syromex.WSDATA;

    /// <summary>
    /// Usage-experience records, handed to the native collector through ProductClient.
    /// </summary>
    public static class USExpData
    {
        public static bool Collect(string action, WSDataUnit data)
        {
            return ProductClient.CollectExpData(action, data, DateTime.Now.ToEpoch());
        }
    }
}
