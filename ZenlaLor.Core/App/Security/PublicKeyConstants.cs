namespace App.Security {
    public static class PublicKeyConstants {
        /// <summary>
        /// Const values are compiled into calling assemblies, so changing this requires rebuilding
        /// those callers.
        /// </summary>
        public const string Public = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAECCxq9ngy9/JdxZhogXAjLkXbpa5Vhy7eoz4y27ZUM4pJrXZWNj6LTO5OY2E/SQpLCnPO+hVy/gA3A6fWlyETng==";
    }
}
