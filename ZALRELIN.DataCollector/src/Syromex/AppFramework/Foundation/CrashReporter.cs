namespace Syromex.AppFramework.Foundation
{
    using System;
    using System.Collections.Generic;
    using Syromex.CBS;

    /// <summary>
    /// A crash or exception report with attached files, handed to the native reporter through
    /// ProductClient.CaptureExceptionData.
    /// </summary>
    public class CrashReporter
    {
        private readonly List<string> additionalFiles = new List<string>();

        public void AddAdditionalFile(string filePath)
        {
            additionalFiles.Add(filePath);
        }

        /// <summary>
        /// Sends the report with the files as its resources, separated by ';'.
        /// </summary>
        public bool createRecord()
        {
            return ProductClient.CaptureExceptionData(0, string.Empty, string.Empty, string.Empty, string.Empty,
                string.Join(";", additionalFiles.ToArray()), "Log", (int)DateTime.Now.ToEpoch());
        }
    }
}
