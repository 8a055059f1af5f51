/*
 * Holds the application-wide settings as public static fields that other classes read directly.
 * The fields are mutable. Connection and DB see a change made at run time on their next read, but
 * AmazonS3 does not, because it copies its values once.
 */
namespace ZenmeZa.Classes
{
    public static class Constants
    {
        public static string app_name = "ZenmeZa";
        public static string sis_codigo = "ASSINADOR";
        public static string VersaoLocal = "2.4.0";
        /// <summary>
        /// AmazonS3, Connection and DB each compare this value to "PRODUCTION" with ordinal string
        /// equality.
        /// </summary>
        public static string ENVIRONMENT = "PRODUCTION";
        public static string s3_usr_prod = "<S3_ACCESS_KEY_ID_PROD>";
        public static string s3_pwd_prod = "<S3_SECRET_ACCESS_KEY_PROD>";
        public static string s3_bucket_prod = "arquivos-sistemas";
        public static string s3_usr_desenv = "<S3_ACCESS_KEY_ID_DEV>";
        public static string s3_pwd_desenv = "<S3_SECRET_ACCESS_KEY_DEV>";
        public static string s3_bucket_desenv = "arquivos-sistemas-desenv";
        public static string temp_dir = @"C:\SELVANOR\Temp";
        public static string sql_serv_prod = "db.vendor.example,1435";
        public static string sql_serv_desenv = "devdb.vendor.example,1515";
        public static string sql_usr = "ASSINATURA";
        public static string sql_pwd = "<SQL_PASSWORD>";
        /// <summary>
        /// Built once when the type is initialized. VersaoLocal is declared earlier, so it is
        /// already set at that point. A later change to VersaoLocal leaves this URL as it was.
        /// </summary>
        public static string url_installer = "https://vendor.example/downloads/assinador_setup.exe?version=" + VersaoLocal;
        public static string url_validation = "https://portal.example/sistema/validacoes/validar-documentos.asp";
        public static string url_recover_pwd = "https://vendor.example/webtsg/registrar/recuperar.asp";
        public static string url_request_key = "https://portal.example/sistema/api-dados/externo/usu-notificacao-chave.asp";

        /// <summary>
        /// A null data makes Uri.EscapeDataString throw ArgumentNullException.
        /// </summary>
        public static string GetQRCodeURL(string data)
        {
            // data is URL encoded, so '&' or '#' inside it stays part of the value.
            return "https://vendor.example/QRCodeService/qrcode.php?s=2&e=L&d=" + System.Uri.EscapeDataString(data);
        }
    }
}
