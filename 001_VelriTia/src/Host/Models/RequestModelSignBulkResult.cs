/*
 * Skips the licence check and returns JSON for a PAdES bulk operation identified by operationKey,
 * either its overall result or its failed files, both taken from the shared
 * RequestModelSignPadesBulk.Progress store.
 */
using System;
using System.Net;

namespace VelriTia.Host.Models
{
    public class RequestModelSignBulkResult : RequestModel
    {
        public RequestModelSignBulkResult(HttpListenerRequest request) : base(request, true)
        {

        }

        public string OperationKey => GetValue("operationKey");

        public string GetResultAsJson()
        {
            // A blank key is rejected as ArgumentException, which WebServer reports with Status 2.
            if (string.IsNullOrWhiteSpace(OperationKey))
                throw new ArgumentException("OperationKey geçersiz.", nameof(OperationKey));

            return RequestModelSignPadesBulk.Progress.GetResult(OperationKey);
        }

        public string GetFailedFilesResultAsJson()
        {
            if (string.IsNullOrWhiteSpace(OperationKey))
                throw new ArgumentException("OperationKey geçersiz.", nameof(OperationKey));

            return RequestModelSignPadesBulk.Progress.GetFailedFiles(OperationKey);
        }
    }
}
