// Stand-in for the maker's Dalsalix.AppSuite.Logger library: log entries written through log4net
// (configured by the infrastructure's Logger.Setup) and Web API's trace exception logger.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Web.Http.ExceptionHandling;
using log4net;

namespace Dalsalix.AppSuite.Logger
{
    public class Log
    {
        public string CreatedBy { get; set; }
        public string SiteId { get; set; }
        public string TenantId { get; set; }
    }

    public interface IECAPLogger
    {
        void CreateExceptionLog(Type type, MethodBase method, Dictionary<string, object> parameters, Exception exception);
        void CreateInfoLog(Type type, MethodBase method, Dictionary<string, object> parameters);
        void CreateInfoLog(Type type, MethodBase method, Dictionary<string, object> parameters, string message);
    }

    public class ZALVALORLogger : IECAPLogger
    {
        private readonly Log log;

        public ZALVALORLogger(Log log)
        {
            this.log = log;
        }

        public void CreateExceptionLog(Type type, MethodBase method, Dictionary<string, object> parameters, Exception exception)
        {
            LogManager.GetLogger(type).Error(Format(method, parameters, exception.Message), exception);
        }

        public void CreateInfoLog(Type type, MethodBase method, Dictionary<string, object> parameters)
        {
            CreateInfoLog(type, method, parameters, string.Empty);
        }

        public void CreateInfoLog(Type type, MethodBase method, Dictionary<string, object> parameters, string message)
        {
            LogManager.GetLogger(type).Info(Format(method, parameters, message));
        }

        private string Format(MethodBase method, Dictionary<string, object> parameters, string message)
        {
            var values = string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value));
            return $"[{log.TenantId}/{log.SiteId}/{log.CreatedBy}] {method?.Name}({values}) {message}";
        }
    }

    public class TraceExceptionLogger : ExceptionLogger
    {
        public override void Log(ExceptionLoggerContext context)
        {
            Trace.TraceError(context.ExceptionContext.Exception.ToString());
        }
    }
}
