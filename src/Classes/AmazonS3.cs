/*
 * Moves files between local disk and one S3 bucket through a single shared client. The static
 * constructor reads Constants once, picks the production or development key pair and bucket from
 * ENVIRONMENT, and builds the client for the fixed region. UploadFile and DownloadFile both use
 * that client and bucket. DownloadFile writes into TempDir, creating the folder when it is absent,
 * and returns the local path. Both methods rethrow any failure as a plain Exception.
 */
using System;
using System.IO;
using Amazon.S3;
using Amazon.S3.Transfer;
using Amazon.S3.Model;

namespace ZenmeZa.Classes
{
    /// <summary>
    /// The static constructor picks credentials and bucket once per process, so ENVIRONMENT changes
    /// afterwards have no effect.
    /// </summary>
    public static class AmazonS3
    {
        /// <summary>
        /// Static field initializers run before the static constructor body, so the region is
        /// already set when the client is built.
        /// </summary>
        private static readonly Amazon.RegionEndpoint bucketRegion = Amazon.RegionEndpoint.SAEast1;
        private static IAmazonS3 s3Client;

        private static string User { get; set; }
        private static string Pwd { get; set; }
        private static string BucketName { get; set; }
        private static string TempDir { get; set; }

        static AmazonS3()
        {
            if (Constants.ENVIRONMENT == "PRODUCTION")
            {
                User = Constants.s3_usr_prod;
                Pwd = Constants.s3_pwd_prod;
                BucketName = Constants.s3_bucket_prod;
            }
            else
            {
                User = Constants.s3_usr_desenv;
                Pwd = Constants.s3_pwd_desenv;
                BucketName = Constants.s3_bucket_desenv;
            }
            TempDir = Constants.temp_dir;
            s3Client = new AmazonS3Client(new Amazon.Runtime.BasicAWSCredentials(User, Pwd), bucketRegion);
        }

        public static void UploadFile(string filePath, string keyName)
        {
            try
            {
                // Each call builds a new TransferUtility around the shared client, so no transfer
                // state carries over between uploads.
                var fileTransferUtility = new TransferUtility(s3Client);
                fileTransferUtility.Upload(filePath, BucketName, keyName);
            }
            catch (AmazonS3Exception amazonS3Exception)
            {
                // The S3-specific catch has to come before the general one. In both cases only the
                // message text reaches the new exception; the original is not attached as
                // InnerException.
                throw new Exception("Erro S3:'" + amazonS3Exception.Message + "' enquanto enviava o arquivo");
            }
            catch (Exception e)
            {
                throw new Exception("Erro:'" + e.Message + "' enquanto enviava o arquivo");
            }
        }

        public static string DownloadFile(string tempFileName, string keyName)
        {
            // CREATE IF NOT EXISTS
            if (!Directory.Exists(TempDir))
            {
                Directory.CreateDirectory(TempDir);
            }
            // For tempFileName "doc.pdf" the result is TempDir followed by "\doc.pdf", with a
            // hard-coded backslash as the separator.
            string localPath = TempDir + "\\" + tempFileName;
            try
            {
                GetObjectRequest request = new GetObjectRequest
                {
                    BucketName = BucketName,
                    Key = keyName
                };
                // The using block disposes the response and its stream once the body has been
                // written to disk.
                using (GetObjectResponse response = s3Client.GetObject(request))
                {
                    response.WriteResponseStreamToFile(localPath);
                }
            }
            catch (AmazonS3Exception amazonS3Exception)
            {
                throw new Exception("Erro S3:'" + amazonS3Exception.Message + "' enquanto baixava o arquivo");
            }
            catch (Exception e)
            {
                throw new Exception("Erro:'" + e.Message + "' enquanto baixava o arquivo");
            }
            // This line is reached only when the write succeeded, so a returned path names a
            // downloaded file.
            return localPath;
        }
    }
}
