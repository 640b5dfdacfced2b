/*
 * Wraps a set of calls to a remote HTTP service behind one shared client object. Each public
 * method puts its inputs in a dictionary and passes it, with AppKey and AppSecret, to SecurityCore
 * to get a signed payload. The payload goes out as the appParams value through the retry helpers
 * inherited from HttpUnity, and the JSON reply is parsed with Newtonsoft. A call counts as a
 * success only when the reply's status field is the string "1"; the nested appInfo value is then
 * copied into an AppDetail, a WarrantyInfo, a dictionary or a bool. Empty replies, other status
 * codes and any exception during parsing all become null or false, so a caller cannot tell a
 * transport failure from a rejected request. The static settings are read at call time, so they
 * must hold their values before the first request is made.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TorlaTec.Core;
using TorlaTec.Http;
using TorlaTec.Interface;
using TorlaTec.Model;

namespace TorlaTec.Interface
{
    /// <summary>
    /// A single shared instance is reached through Instance. The inherited PostWithRetry and
    /// DownloadStringWithRetry are given relative endpoint paths here, except in QueryRawBySerial,
    /// which passes RawQueryUrl as it stands.
    /// </summary>
    public class ApiRequest : HttpUnity
    {
        /// <summary>
        /// Backing field for Instance; it stays null until Instance is first read.
        /// </summary>
        private static ApiRequest _apiRequestInstance;

        /// <summary>
        /// Settings the host program sets before the first call.
        /// </summary>
        public static string AppKey = "YOUR_APP_KEY";
        /// <summary>
        /// Passed together with AppKey into every signed payload. Both are read on each call, so
        /// changing them affects only later requests.
        /// </summary>
        public static string AppSecret = "YOUR_APP_SECRET";
        /// <summary>
        /// Read only by QueryRawBySerial, which posts to this address directly instead of to a
        /// relative endpoint path.
        /// </summary>
        public static string RawQueryUrl = "http://www.baidu.com/jq";
        /// <summary>
        /// AppVersion and SDKVersion are read only by Feedback. If the host never sets them, they
        /// go into the payload dictionary as null values.
        /// </summary>
        public static string AppVersion;
        public static string SDKVersion;
        /// <summary>
        /// Feedback sends this value under the "systemVersion" key.
        /// </summary>
        public static string Lang;

        public static ApiRequest Instance
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get
            {
                // Creates the object on the first read; every later read returns that same object.
                if (_apiRequestInstance == null)
                {
                    _apiRequestInstance = new ApiRequest();
                }
                return _apiRequestInstance;
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to obtain a client.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private ApiRequest()
        {
        }

        /// <summary>
        /// Returns an AppDetail with Name, Version and Icon filled from the reply; BundleId is left
        /// unset. Returns null for an empty reply, for a status other than "1", or for any
        /// exception while reading the reply.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public AppDetail GetAppDetailByBundleid(string bundleId)
        {
            Dictionary<string, string> keyValuePairs = new Dictionary<string, string>
            {
                {
                    "bundleId",
                    bundleId
                }
            };
            var sigParams = SecurityCore.CreateStringPayload(keyValuePairs, AppKey, AppSecret);
            // The whole signed payload travels as a single form field named appParams.
            var appParam = $"appParams={sigParams}";
            var respText = PostWithRetry("/app/appinfowithbundleid.json", appParam);
            if (!string.IsNullOrEmpty(respText))
            {
                try
                {
                    // The reply must be a top-level JSON object. If the resCode key is missing,
                    // the indexer throws KeyNotFoundException, and the catch turns that into a
                    // null result.
                    var respObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(respText);
                    var resCode = respObj["resCode"].ToString();
                    if(resCode == "1")
                    {
                        // Nested JSON values come back from DeserializeObject as JToken objects.
                        // ToString writes them back to JSON text, which is parsed again here.
                        // Value<string> yields null for any key that is absent.
                        var appObj = JToken.Parse(respObj["appInfo"].ToString());
                        var appdetail = new AppDetail()
                        {
                            Name = appObj.Value<string>("name"),
                            Version = appObj.Value<string>("version"),
                            Icon = appObj.Value<string>("icon")
                        };
                        return appdetail;
                    }
                }
                catch (Exception)
                {
                }
                // Reached when the status is not "1" or when parsing threw.
                return null;
            }
            return null;
        }

        /// <summary>
        /// Batch form of GetAppDetailByBundleid. The caller's list of string dictionaries is sent
        /// whole under "appsArray", so the object-valued payload builder is used instead of the
        /// string one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public IEnumerable<AppDetail> CheckBundleids(List<Dictionary<string, string>> apps)
        {
            Dictionary<string, object> keyValuePairs = new Dictionary<string, object>
            {
                {
                    "appsArray",
                    apps
                }
            };
            var sigParams = SecurityCore.CreateObjectPayload(keyValuePairs, AppKey, AppSecret);
            var appParam = $"appParams={sigParams}";
            var respText = PostWithRetry("/vapp/getAppsInfoByBundleids.json", appParam);
            if (!string.IsNullOrEmpty(respText))
            {
                try
                {
                    var respObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(respText);
                    var resCode = respObj["resCode"].ToString();
                    if(resCode == "1")
                    {
                        // appInfo must be a JSON array here. If it is an object instead,
                        // JArray.Parse throws and the method returns null.
                        var apac = JArray.Parse(respObj["appInfo"].ToString());
                        var appList = new List<AppDetail>();
                        foreach (var appObj in apac)
                        {
                            var appdetail = new AppDetail()
                            {
                                Name = appObj.Value<string>("name"),
                                Version = appObj.Value<string>("Version"),
                                Icon = appObj.Value<string>("icon"),
                                BundleId = appObj.Value<string>("bundleId")
                            };
                            appList.Add(appdetail);
                        }
                        // A success reply with an empty array gives an empty list, not null.
                        return appList;
                    }
                }
                catch (Exception)
                {
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Sends a feedback message along with the device id and the static version settings.
        /// Returns true only when the status is "1".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public bool Feedback(string msg, string deviceId, string systemName = "Unkown")
        {
            Dictionary<string, string> keyValuePairs = new Dictionary<string, string>
            {
                {
                    "msg",
                    msg
                },
                {
                    "deviceId",
                    deviceId
                },
                {
                    "appVersion",
                    AppVersion
                },
                {
                    "sdkVersion",
                    SDKVersion
                },
                {
                    "systemName",
                    systemName
                },
                {
                    "systemVersion",
                    Lang
                }
            };
            var sigParams = SecurityCore.CreateStringPayload(keyValuePairs, AppKey, AppSecret);
            var appParam = $"appParams={sigParams}";
            var respText = PostWithRetry("/feed/feedback.json", appParam);
            if (!string.IsNullOrEmpty(respText))
            {
                try
                {
                    var respObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(respText);
                    var resCode = respObj["resCode"].ToString();
                    if(resCode == "1")
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Posts the bundle id to the revoke endpoint. On success, returns a dictionary with
        /// exactly the keys mobileProfileUrl and appPlistUrl; either value is null if the reply's
        /// appInfo lacks it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public Dictionary<string, object> MireLixResign(string bundleId)
        {
            // Created before the request but returned only on the success path; on every other
            // path the method returns null.
            var callbackObj = new Dictionary<string, object>();
            Dictionary<string, string> keyValuePairs = new Dictionary<string, string>
            {
                {
                    "bundleId",
                    bundleId
                }
            };
            var sigParams = SecurityCore.CreateStringPayload(keyValuePairs, AppKey, AppSecret);
            var appParam = $"appParams={sigParams}";
            var respText = PostWithRetry("/app/revoke.json", appParam);
            if (!string.IsNullOrEmpty(respText))
            {
                try
                {
                    var respObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(respText);
                    var resCode = respObj["resCode"].ToString();
                    if(resCode == "1")
                    {
                        JToken appInfo = JToken.Parse(respObj["appInfo"].ToString());
                        var mobileProfileUrl = appInfo.Value<string>("mobileProfileUrl");
                        var appPlistUrl = appInfo.Value<string>("appPlistUrl");
                        // Add is safe from duplicate-key errors here because the dictionary is new
                        // and the two keys differ.
                        callbackObj.Add("mobileProfileUrl", mobileProfileUrl);
                        callbackObj.Add("appPlistUrl", appPlistUrl);
                        return callbackObj;
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Same request shape and result shape as MireLixResign, sent to the expiry-check
        /// endpoint. Null means failure, not "not expired".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public Dictionary<string, object> CheckAppRecovery(string bundleId)
        {
            var callbackObj = new Dictionary<string, object>();
            Dictionary<string, string> keyValuePairs = new Dictionary<string, string>
            {
                {
                    "bundleId",
                    bundleId
                }
            };
            var sigParams = SecurityCore.CreateStringPayload(keyValuePairs, AppKey, AppSecret);
            var appParam = $"appParams={sigParams}";
            // Only the endpoint path differs from MireLixResign; the parsing below is the same.
            var respText = PostWithRetry("/app/checkexpire.json", appParam);
            if (!string.IsNullOrEmpty(respText))
            {
                try
                {
                    var respObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(respText);
                    var resCode = respObj["resCode"].ToString();
                    if(resCode == "1")
                    {
                        JToken appInfo = JToken.Parse(respObj["appInfo"].ToString());
                        var mobileProfileUrl = appInfo.Value<string>("mobileProfileUrl");
                        var appPlistUrl = appInfo.Value<string>("appPlistUrl");
                        callbackObj.Add("mobileProfileUrl", mobileProfileUrl);
                        callbackObj.Add("appPlistUrl", appPlistUrl);
                        return callbackObj;
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Reports a start event with the device identifier, system version and app version. The
        /// result is true only when the status is "1".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public bool MirelixStartCall(string uniqueIdentifier, string systemVersion, string appversion)
        {
            Dictionary<string, string> keyValuePairs = new Dictionary<string, string>
            {
                {
                    "uniqueIdentifier",
                    uniqueIdentifier
                },
                {
                    "systemVersion",
                    systemVersion
                },
                {
                    "version",
                    appversion
                }
            };
            var sigParams = SecurityCore.CreateStringPayload(keyValuePairs, AppKey, AppSecret);
            var appParam = $"appParams={sigParams}";
            var respText = PostWithRetry("/stats/start.json", appParam);
            if (!string.IsNullOrEmpty(respText))
            {
                try
                {
                    var respObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(respText);
                    var resCode = respObj["resCode"].ToString();
                    if(resCode == "1")
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the signed payload as a GET query string instead of a form body. On success,
        /// returns a dictionary with downloadURL, mobileProfileUrl, Version, createTime and
        /// updateLog, each null if absent from appInfo.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public Dictionary<string, object> UpdateNewVersion(string version)
        {
            Dictionary<string, string> keyValuePairs = new Dictionary<string, string>
            {
                {
                    "Version",
                    version
                }
            };
            var sigParams = SecurityCore.CreateStringPayload(keyValuePairs, AppKey, AppSecret);
            var appParam = $"appParams={sigParams}";
            var respText = DownloadStringWithRetry($"/app/update.json?{appParam}");
            if (!string.IsNullOrEmpty(respText))
            {
                try
                {
                    var respObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(respText);
                    // This endpoint's status is read from "respCode", not "resCode" as in the POST
                    // methods. A reply carrying only resCode throws here and ends in null.
                    var resCode = respObj["respCode"].ToString();
                    if(resCode == "1")
                    {
                        JToken appInfo = JToken.Parse(respObj["appInfo"].ToString());
                        var callbackObj = new Dictionary<string, object>();
                        callbackObj.Add("downloadURL", appInfo.Value<string>("downloadURL"));
                        callbackObj.Add("mobileProfileUrl", appInfo.Value<string>("mobileProfileUrl"));
                        callbackObj.Add("Version", appInfo.Value<string>("Version"));
                        callbackObj.Add("createTime", appInfo.Value<string>("createTime"));
                        callbackObj.Add("updateLog", appInfo.Value<string>("updateLog"));


                        return callbackObj;
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Sends no parameters and no signature. It returns true only when respCode is "1" and
        /// appInfo.valid equals the string "1"; every other outcome, including failures, gives
        /// false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public bool GetCertValid()
        {
            var respText = DownloadStringWithRetry("/app/getcertvalid.json");
            if (!string.IsNullOrEmpty(respText))
            {
                try
                {
                    var respObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(respText);
                    var resCode = respObj["respCode"].ToString();
                    if(resCode == "1")
                    {
                        var appInfo = JToken.Parse(respObj["appInfo"].ToString());
                        // Any other value, or a missing valid key (which yields null), falls
                        // through to false.
                        if (appInfo.Value<string>("valid") == "1")
                        {
                            return true;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Posts the serial under "appleSn" and, on success, copies each appInfo key into the
        /// WarrantyInfo property of the same name as a string. Keys are case-sensitive, and missing
        /// ones leave their property null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public WarrantyInfo QueryAppleSn(string sn)
        {
            // Unlike the other methods, the endpoint path is held in a local before the call.
            var findAppleURL = "/vapp/findapplesn.json";
            Dictionary<string, string> keyValuePairs = new Dictionary<string, string>
            {
                {
                    "appleSn",
                    sn
                }
            };
            var sigParams = SecurityCore.CreateStringPayload(keyValuePairs, AppKey, AppSecret);
            var appParam = $"appParams={sigParams}";
            var respText = PostWithRetry(findAppleURL, appParam);
            if (!string.IsNullOrEmpty(respText))
            {
                try
                {
                    var respObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(respText);
                    var resCode = respObj["resCode"].ToString();
                    if(resCode == "1")
                    {
                        JToken appInfo = JToken.Parse(respObj["appInfo"].ToString());
                        var warrantyInfo = new WarrantyInfo();
                        warrantyInfo.ProdImageUrl = appInfo.Value<string>("ProdImageUrl");
                        warrantyInfo.ActivationStatus = appInfo.Value<string>("ActivationStatus");
                        warrantyInfo.ApImeiNum = appInfo.Value<string>("ApImeiNum");
                        warrantyInfo.AppleProtected = appInfo.Value<string>("AppleProtected");
                        warrantyInfo.Carrier = appInfo.Value<string>("Carrier");
                        warrantyInfo.Color = appInfo.Value<string>("Color");
                        warrantyInfo.CovEndDate = appInfo.Value<string>("CovEndDate");
                        warrantyInfo.DaysRemInCov = appInfo.Value<string>("DaysRemInCov");
                        warrantyInfo.EndDate = appInfo.Value<string>("EndDate");
                        warrantyInfo.HwHasCoverage = appInfo.Value<string>("HwHasCoverage");
                        warrantyInfo.LastUnbrickDt =
                            appInfo.Value<string>("LastUnbrickDt");
                        warrantyInfo.MadeArea = appInfo.Value<string>("MadeArea");
                        warrantyInfo.PartDescr = appInfo.Value<string>("PartDescr");
                        warrantyInfo.PhCoverageValue =
                            appInfo.Value<string>("PhCoverageValue");
                        warrantyInfo.PhEndDate = appInfo.Value<string>("PhEndDate");
                        warrantyInfo.PhHasCoverage = appInfo.Value<string>("PhHasCoverage");
                        warrantyInfo.ProdVersion = appInfo.Value<string>("ProdVersion");
                        warrantyInfo.PurchCountry = appInfo.Value<string>("PurchCountry");
                        warrantyInfo.PurchaseDate = appInfo.Value<string>("PurchaseDate");
                        warrantyInfo.PurchaseDateCheck =
                            appInfo.Value<string>("PurchaseDateCheck");
                        warrantyInfo.SellType = appInfo.Value<string>("SellType");
                        warrantyInfo.SerialId = appInfo.Value<string>("SerialId");
                        warrantyInfo.Size = appInfo.Value<string>("Size");
                        warrantyInfo.StartDate = appInfo.Value<string>("StartDate");
                        return warrantyInfo;
                    }
                }
                catch (Exception)
                {
                }
            }
            // Every failure path reaches this line, so the raw reply text, which may be null or
            // empty, is written to the console before null is returned.
            Console.WriteLine(respText);
            return null;
        }


        /// <summary>
        /// Sends the serial as the plain form body b=&lt;sn&gt; to RawQueryUrl, with no signing.
        /// Whatever PostWithRetry returns is passed back unparsed, so the caller must handle an
        /// empty or null result.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public string QueryRawBySerial(string sn)
        {
            var queryurl = RawQueryUrl;
            var getParam = $"b={sn}";
            var respText = PostWithRetry(queryurl, getParam);
            return respText;
        }

    }
}
