/*
 * Result objects returned by ServiceBase in place of exceptions. A new instance starts as a
 * success with status OK. The Configure methods change it into a failure of one kind (HTTP status,
 * exception, timeout or cancellation) and return the same instance, so callers can cast it back to
 * the derived type. ErrorMessage picks the best text available. The generic subclasses add a
 * payload list or a single payload object.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace NorsaDex.Services
{
    /// <summary>
    /// Shape of an error body; only the Message property is read.
    /// </summary>
    public class ServiceResponseFailureData
    {
        public string Message { get; set; }
    }

    public class ServiceResponse
    {
        #region Properties

        public bool WasSuccessful { get; set; }

        public bool WasCancelled{ get; set; }

        public Exception ServiceException { get; set; }

        public HttpStatusCode HttpStatusCode { get; set; }

        public string Message { get; set; }

        #endregion

        #region Public Methods

        public ServiceResponse()
        {
            // Defaults describe a success, so a freshly built response needs no setup when the
            // call worked.
            HttpStatusCode = HttpStatusCode.OK;
            WasSuccessful = true;
            WasCancelled = false;
        }

        public ServiceResponse ConfigureErrorWithHttpStatusCode(HttpStatusCode httpStatusCode, string message = null)
        {
            HttpStatusCode = httpStatusCode;
            WasSuccessful = false;
            Message = message;
            return this;
        }

        /// <summary>
        /// HttpStatusCode is left as it was, so an exception-configured response still reports OK
        /// unless another method set a code.
        /// </summary>
        public ServiceResponse ConfigureErrorWithException(Exception exception)
        {
            ServiceException = exception;
            WasSuccessful = false;
            return this;
        }

        public ServiceResponse ConfigureAsTimeout()
        {
            // 408 marks a timeout, so callers can tell it apart by status code alone.
            HttpStatusCode = HttpStatusCode.RequestTimeout;
            WasSuccessful = false;
            return this;
        }

        public ServiceResponse ConfigureAsCancelled()
        {
            WasSuccessful = false;
            WasCancelled = true;
            return this;
        }

        /// <summary>
        /// Order of preference: the server message, then the exception's non-empty message, then a
        /// fixed fallback text; the result is never null.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                if (Message != null)
                    return Message;
                if (ServiceException != null && !string.IsNullOrEmpty(ServiceException.Message))
                    return ServiceException.Message;
                return "Unknown Error Occurred";
            }
        }

        #endregion
    }

    public class ServiceCollectionResponse<T> : ServiceResponse
    {
        public List<T> Collection { get; set; }
    }

    public class ServiceObjectResponse<T> : ServiceResponse
    {
        public T Child { get; set; }
    }
}
