/*
 * Finds a proxy that lets requests reach a service URL and caches the answer for the whole
 * process. Once an answer is known, GetProxy returns it under a lock without probing. Otherwise it
 * probes the URL with an empty POST through the default proxy, then the same proxy with the
 * default network credentials, then the system proxy without and with those credentials. Last, it
 * tries the system proxy with the login and password stored by SetLoginPassword. If every probe
 * fails, it clears WebRequest.DefaultWebProxy and caches null, meaning direct connections, until
 * SetAutoDiscovery asks for a new probe.
 */
using System;
using System.Linq;
using System.Net;

namespace NdsCawsCheck
{
    static class ProxyConfigurator
    {
        private static object _sync = new object();
        
        private static string _login = "";

        private static string _password = "";

        /// <summary>
        /// Captured once when the type is initialised, and used whenever WebRequest.DefaultWebProxy
        /// has been set to null.
        /// </summary>
        private static readonly IWebProxy DefaultProxy = WebRequest.DefaultWebProxy ?? WebRequest.GetSystemWebProxy();

        private static bool _proxyDiscovered;
        private static IWebProxy _cacheProxy;

        private static void AddLog(string message)
        {
        }

        /// <summary>
        /// A probe succeeds on any response, or on a WebException carrying an HTTP response other
        /// than 407, so a server error from the service still counts as getting through. A 407, a
        /// failure with no response, or any other exception counts as failure. On success the proxy
        /// is cached, even when it is null.
        /// </summary>
        private static bool CheckProxyForRequest(IWebProxy proxy, Uri resource, string name)
        {
            AddLog(proxy == null ? "null" : name);
            var request = WebRequest.Create(resource);
            try
            {
                request.Proxy = proxy;
                request.Method = "POST";
                request.ContentType = "application/soap+xml; charset=utf-8";
                request.ContentLength = 0;
                using var response = request.GetResponse();
                _cacheProxy = proxy;
                _proxyDiscovered = true;
                AddLog( " Ok");
                return true;
            }
            catch (WebException ex)
            {
                // 500 ошибка считается за найдоную авторизацию, т.е. выходим.
                using var resp = ex.Response as HttpWebResponse;
                if (resp != null && resp.StatusCode != HttpStatusCode.ProxyAuthenticationRequired)
                {
                    _cacheProxy = proxy;
                    _proxyDiscovered = true;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                AddLog(name + " Exception: " + ex.ToString());
                return false;
            }
            
        }

        /// <summary>
        /// Only clears the flag; the old cached proxy is ignored and is overwritten by the next
        /// probe.
        /// </summary>
        internal static void SetAutoDiscovery()
        {
            _proxyDiscovered = false;
        }

        internal static IWebProxy GetProxy(string url)
        {
            lock (_sync)
            {
                AddLog(string.Format("proxyDiscovered = {0}, _cacheProxy={1},url={2}",
                    _proxyDiscovered,
                     _cacheProxy == null ? "null" : _cacheProxy == WebRequest.DefaultWebProxy ? "default" : "custom",
                     url)
                    );
                // Как правило не нуждается в запуске для параллельных запросов
                if (_proxyDiscovered)
                {
                    AddLog("return cache " + (_cacheProxy == null ? "null" : "custom"));
                    return _cacheProxy;
                }

                var tourl = new Uri(url);
                
                var proxy = WebRequest.DefaultWebProxy ?? DefaultProxy;

                // Пытаемся без авторизации и от имени приложения
                if (CheckProxyForRequest(proxy, tourl , "check DefaultWebProxy"))
                    return proxy;

                // пробуем от имени сервиса
                proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                // Setting Credentials changes the shared default proxy object itself, so the
                // credentials stay on it for every later request that uses it.
                if (CheckProxyForRequest(proxy, tourl, "check DefaultWebProxy ++"))
                    return proxy;

                proxy = WebRequest.GetSystemWebProxy();
                // если не получилось с стандартного, пробуем системный
                if (CheckProxyForRequest(proxy, tourl, "check GetSystemWebProxy"))
                    return proxy;

                proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                if (CheckProxyForRequest(proxy, tourl, "check GetSystemWebProxy ++"))
                    return proxy;

                // Пытаемся от имени доменного аккаунта из настроек приложения
                if (!string.IsNullOrEmpty(_login))
                {
                    var domainName = "";
                    var lName = _login;
                    if (_login.Contains('\\'))
                    {
                        domainName = _login.Substring(0, _login.IndexOf('\\'));
                        lName = _login.Substring(_login.IndexOf('\\') + 1);
                    }

                    proxy.Credentials = new NetworkCredential
                                            {
                                                UserName = lName,
                                                Password = _password,
                                                Domain = domainName
                                            };
                    if (CheckProxyForRequest(proxy, tourl, "check GetSystemWebProxy +l+p"))
                        return proxy;
                }

                // Убираем прокси
                WebRequest.DefaultWebProxy = null;
                // Null is cached as the answer, so later calls connect directly without probing
                // until SetAutoDiscovery is called.
                _cacheProxy = null;
                _proxyDiscovered = true;
                AddLog("Proxy off");
                return null;

            }
            
        }

        /// <summary>
        /// Stores the pair under the same lock, but it is used only by the next full probe, because
        /// a cached result is returned without probing.
        /// </summary>
        public static void SetLoginPassword(string proxyUsername, string proxyPassword)
        {
            lock (_sync)
            {
                if (_login != proxyUsername || _password != proxyPassword)
                {
                    _login = proxyUsername;
                    _password = proxyPassword;
                }
            }   
        }
    }
}
