/*
 * Subscribes to device notifications over the notification proxy service and hands them to
 * callbacks. ObserveNotification records a callback per type in m_dic, asks the device to observe
 * that type's name the first time the type appears, and starts the background worker when it is
 * idle. The worker reads messages in a loop, turns each relayed name into a type and calls the
 * callbacks of every subscribed type that matches by type or by name. m_dic is shared with the
 * worker thread and is read or changed only under a lock on itself. The service starts lazily, and
 * mflag records whether it is up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using MileLia.EventHandler;

namespace MileLia
{
    public class NotificationProxyCore : ServiceClientBase, IDisposable
    {
        /// <summary>
        /// True once base.StartService has succeeded. Cleared when the device answers ProxyDeath,
        /// in StopService or ReceviceMsg, so the next StartService call starts the service again.
        /// </summary>
        private bool mflag = false;

        /// <summary>
        /// Runs the receive loop in m_Worker_DoWork. One instance serves every subscription and is
        /// started again by ObserveNotification or after an error.
        /// </summary>
        private BackgroundWorker m_Worker;

        /// <summary>
        /// Maps each notification type to its callbacks, with no callback listed twice for a type.
        /// It is shared with the worker thread, so it is locked on itself around every read and
        /// change.
        /// </summary>
        private Dictionary<NotificationMessageType, List<NotificationCallBack>> m_dic;

        private static object m_syncRoot = new object();

        /// <summary>
        /// Name-to-case-index table for GetMessageType. It is built on the first call and then
        /// reused by all instances.
        /// </summary>
        private static Dictionary<string, int> s_messageTypeMap;

        protected override string ServiceName => "com.apple.mobile.notification_proxy";

        /// <summary>
        /// Only wires up the worker's handlers here. The receive loop first runs when
        /// ObserveNotification is called.
        /// </summary>
        public NotificationProxyCore(iPhoneDevice device) : base(device)
        {
            m_dic = new Dictionary<NotificationMessageType, List<NotificationCallBack>>();
            m_Worker = new BackgroundWorker();
            m_Worker.WorkerSupportsCancellation = true;
            m_Worker.DoWork += m_Worker_DoWork;
            m_Worker.RunWorkerCompleted += m_Worker_RunWorkerCompleted;
        }

        /// <summary>
        /// Returns the result of sending the observe command when the type is new, and true when
        /// the type was already observed, whether or not this callback was listed. Example: a
        /// second, different callback for AppInstalled is added to the list, and true is returned
        /// without contacting the device.
        /// </summary>
        public bool ObserveNotification(NotificationMessageType messageType, NotificationCallBack callBack)
        {
            bool result = false;
            //訂閱手機訊息.
            lock (m_dic)
            {
                string macthMessage = GetMessageText(messageType);
                if (!m_dic.ContainsKey(messageType))
                {
                    m_dic.Add(messageType, new List<NotificationCallBack>());
                    m_dic[messageType].Add(callBack);
                    // The device is asked to observe a name only for the first callback of a type.
                    // Later callbacks share that observation.
                    result = Observer(macthMessage);
                }
                else
                {
                    List<NotificationCallBack> callBackList = m_dic[messageType];
                    if (!callBackList.Contains(callBack))
                    {
                        callBackList.Add(callBack);
                        result = true;
                    }
                    else
                    {
                        result = true;//已經訂閱過.
                    }
                }
                // The check and the start run under the same lock as the restart in
                // m_Worker_RunWorkerCompleted, because RunWorkerAsync throws
                // InvalidOperationException when the worker is already busy.
                if (!m_Worker.IsBusy)
                {
                    m_Worker.RunWorkerAsync();
                }
            }
            return result;
        }

        /// <summary>
        /// Posts a notification with the given name to the device. The result reflects only whether
        /// the property list was sent: no reply is read, and the result of StartService is not
        /// checked.
        /// </summary>
        internal bool SendPayload(string notification)
        {
            bool p_result = false;
            Dictionary<object,object> dictionary = new Dictionary<object,object>();
            dictionary.Add("Command", "PostNotification");
            dictionary.Add("Name", notification);
            StartService();
            if (SendPropertyList(dictionary))
            {
                p_result = true;
            }
            return p_result;
        }

        /// <summary>
        /// Calls the base start only while mflag is false, so repeated calls do nothing more. A
        /// failed start leaves mflag false, and the next call tries again.
        /// </summary>
        private bool StartService()
        {
            if (!mflag)
            {
                mflag = base.StartService();
            }
            return mflag;
        }

        /// <summary>
        /// Asks the device to shut the proxy down and reads one reply. Returns true, and clears
        /// mflag, only when that reply is a dictionary whose Command is ProxyDeath. Any other reply
        /// or a failed send returns false and leaves mflag as it was.
        /// </summary>
        private bool StopService()
        {
            bool result = false;
            Dictionary<object, object> dictionary = new Dictionary<object,object>();
            dictionary.Add("Command", "Shutdown");
            StartService();
            if (SendPropertyList(dictionary))
            {
                Dictionary<object, object> reply = base.Recevice() as Dictionary<object, object>;
                string command = string.Empty;
                if (reply != null && reply.ContainsKey("Command"))
                {
                    command = reply["Command"] as string;
                    if (command == "ProxyDeath")
                    {
                        result = true;
                        this.mflag = false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads one message and returns the notification name of a RelayNotification. A reply that
        /// is not a dictionary, or that has no Command, gives an empty string. So does ProxyDeath,
        /// which also clears mflag. A Name value that is not a string gives null.
        /// </summary>
        private string ReceviceMsg()
        {
            string str = string.Empty;
            Dictionary<object, object> dictionary = Recevice() as Dictionary<object, object>;
            if (dictionary == null)
            {
                return string.Empty;
            }
            string item = string.Empty;
            if (dictionary.ContainsKey("Command"))
            {
                item = dictionary["Command"] as string;
                if (item == "RelayNotification" && dictionary.ContainsKey("Name"))
                {
                    str = dictionary["Name"] as string;
                }
                else
                {
                    // Any other command, including RelayNotification without a Name, throws.
                    // Inside the worker, BackgroundWorker hands that exception to
                    // m_Worker_RunWorkerCompleted as e.Error.
                    if (!(item == "ProxyDeath"))
                    {
                        throw new Exception("FIXME: Unknow return value");
                    }
                    mflag = false;
                }
            }
            return str;
        }

        /// <summary>
        /// Receive loop, run on the worker thread until the device disconnects or the service
        /// socket handle is zero. Example: a relayed com.apple.mobile.application_installed maps to
        /// AppInstalled, and if that type is subscribed, each of its callbacks gets AppInstalled.
        /// </summary>
        private void m_Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // When the loop condition is false from the start, the worker ends without an error
            // and is not restarted. The next ObserveNotification starts it again.
            StartService();
            while (iDevice.IsConnected && this.ServiceSocketHandle != IntPtr.Zero)
            {
                string text = ReceviceMsg();//接收消息.
                // An empty or unrecognised name maps to Unknow, which normally has no subscribers,
                // so nothing is called. Several types share a name: each observed one is called.
                NotificationMessageType received = GetMessageType(text);
                List<NotificationMessageType> observed;
                lock (m_dic)
                {
                    // The keys are copied under the lock because ObserveNotification may add a
                    // type while callbacks run, and enumerating the live key collection would then
                    // throw.
                    observed = new List<NotificationMessageType>(m_dic.Keys);
                }
                foreach (NotificationMessageType mtype in observed)
                {
                    // Example: with TimeZoneChanged subscribed, a data_sync name decodes to
                    // PhoneNumberChanged, but the name comparison still selects TimeZoneChanged.
                    if (mtype != received && GetMessageText(mtype) != text)
                    {
                        continue;
                    }
                    List<NotificationCallBack> callBackList;
                    lock (m_dic)
                    {
                        // The callback list is copied under the lock and called outside it. Other
                        // threads can then subscribe while callbacks run, and a callback may
                        // itself call ObserveNotification.
                        callBackList = new List<NotificationCallBack>(this.m_dic[mtype]);
                    }
                    if (callBackList.Count != 0)
                    {
                        foreach (NotificationCallBack operate in callBackList)
                        {
                            // A callback that throws leaves DoWork, so the remaining callbacks and
                            // types for that message are skipped.
                            operate(mtype);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A worker that ended on an error (an unknown command, a callback that threw) has the
        /// error traced and is started again, so the subscriptions keep being served.
        /// </summary>
        private void m_Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A worker that ended without an error, after a disconnect or a zero socket handle, is
            // not restarted here.
            if (e.Error != null)
            {
                Trace.WriteLine(string.Format("Notification worker error {0}", e.Error.Message));
                lock (m_dic)
                {
                    // Locked together with the start in ObserveNotification, so the busy check and
                    // RunWorkerAsync are never interleaved with it.
                    if (!m_Worker.IsBusy)
                    {
                        m_Worker.RunWorkerAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Sends an ObserveNotification command for the given name, starting the service first if
        /// needed. True means only that the property list was sent; no reply is read.
        /// </summary>
        private bool Observer(string macthMessage)
        {
            bool result = false;
            StartService();
            Dictionary<object, object> dictionary = new Dictionary<object,object>();
            dictionary.Add("Command", "ObserveNotification");
            dictionary.Add("Name", macthMessage);
            if (this.SendPropertyList(dictionary))
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Maps a type to the name the device uses. PhoneNumberChanged, DeviceNameChanged,
        /// TimeZoneChanged, DiskUsageChanged, DS_DomainChanged and DevelopImageMounted all share
        /// the data_sync domain-changed name, so observing any of them observes the same device
        /// notification. Any type without a case, such as Unknow, gets the fallback text at the
        /// end.
        /// </summary>
        public static string GetMessageText(NotificationMessageType nm)
        {
            NotificationMessageType notificationMessage = nm;
            switch (notificationMessage)
            {
                case NotificationMessageType.SYNC_CANCEL_REQUEST:
                    {
                        return "com.apple.itunes-client.syncCancelRequest";
                    }
                case NotificationMessageType.SYNC_SUSPEND_REQUEST:
                    {
                        return "com.apple.itunes-client.syncSuspendRequest";
                    }
                case NotificationMessageType.SYNC_RESUME_REQUEST:
                    {
                        return "com.apple.itunes-client.syncResumeRequest";
                    }
                case NotificationMessageType.PhoneNumberChanged:
                    {
                        return "com.apple.mobile.data_sync.domain-changed";
                    }
                case NotificationMessageType.DeviceNameChanged:
                    {
                        return "com.apple.mobile.data_sync.domain-changed";
                    }
                case NotificationMessageType.TimeZoneChanged:
                    {
                        return "com.apple.mobile.data_sync.domain-changed";
                    }
                case NotificationMessageType.TrustedHostAttached:
                    {
                        return "com.apple.itdbprep.notification.TrustedHostAttached";
                    }
                case NotificationMessageType.HostDetached:
                    {
                        return "com.apple.mobile.lockdown.host_detached";
                    }
                case NotificationMessageType.HostAttached:
                    {
                        return "com.apple.mobile.lockdown.host_attached";
                    }
                case NotificationMessageType.RegistrationFailed:
                    {
                        return "com.apple.mobile.lockdown.registration_failed";
                    }
                case NotificationMessageType.ActivationState:
                    {
                        return "com.apple.mobile.lockdown_cache.activation_state";
                    }
                case NotificationMessageType.BrickState:
                    {
                        return "com.apple.mobile.lockdown_cache.brick_state";
                    }
                case NotificationMessageType.AttempActivation:
                    {
                        return "com.apple.mobile.lockdown_cache.attempt_activation";
                    }
                case NotificationMessageType.DiskUsageChanged:
                    {
                        return "com.apple.mobile.data_sync.domain-changed";
                    }
                case NotificationMessageType.DS_DomainChanged:
                    {
                        return "com.apple.mobile.data_sync.domain-changed";
                    }
                case NotificationMessageType.BackupDomainChanged:
                    {
                        return "com.apple.mobile.backup.domain_changed";
                    }
                case NotificationMessageType.AppInstalled:
                    {
                        return "com.apple.mobile.application_installed";
                    }
                case NotificationMessageType.AppUnInstalled:
                    {
                        return "com.apple.mobile.application_uninstalled";
                    }
                case NotificationMessageType.DevelopImageMounted:
                    {
                        return "com.apple.mobile.data_sync.domain-changed";
                    }
                case NotificationMessageType.ITDBPREP_DID_END:
                    {
                        return "com.apple.itdbprep.notification.ITDBPREP_DID_END";
                    }
                case NotificationMessageType.LanguageChanged:
                    {
                        return "com.apple.language.changed";
                    }
                case NotificationMessageType.AddressBookPrefChanged:
                    {
                        return "com.apple.addressbook.preferenceschanged";
                    }
                case NotificationMessageType.ATCIdle:
                    {
                        return "com.apple.atc.idle";
                    }
            }
            return "FIXME: Unknown notificaton message";
        }

        /// <summary>
        /// Reverse of GetMessageText: looks the name up in s_messageTypeMap and turns the index
        /// into a type through the switch. Example: com.apple.mobile.lockdown.host_detached gives 8
        /// and so HostDetached. Null, or any name not in the table, gives Unknow.
        /// </summary>
        private static NotificationMessageType GetMessageType(string strMessage)
        {
            NotificationMessageType mType = NotificationMessageType.Unknow;
            string str;
            // Null is kept away from the lookup, since Dictionary.TryGetValue throws
            // ArgumentNullException on a null key.
            if ((str = strMessage) != null)
            {
                if (s_messageTypeMap == null)
                {
                    // Each number is the case index used by the switch below; keep both in step
                    // when adding a type. A name is a key once: the shared data_sync name reads as
                    // its first type, PhoneNumberChanged.
                    Dictionary<string, int> strs = new Dictionary<string, int>(23)
                    {
                        { "com.apple.itunes-client.syncCancelRequest", 0 },
                        { "com.apple.itunes-client.syncSuspendRequest", 1 },
                        { "com.apple.itunes-client.syncResumeRequest", 2 },
                        { "com.apple.mobile.data_sync.domain-changed", 3 },
                        { "com.apple.itdbprep.notification.TrustedHostAttached", 6 },
                        { "com.apple.mobile.lockdown.host_attached", 7 },
                        { "com.apple.mobile.lockdown.host_detached", 8 },
                        { "com.apple.mobile.lockdown.registration_failed", 9 },
                        { "com.apple.mobile.lockdown_cache.activation_state", 10 },
                        { "com.apple.mobile.lockdown_cache.brick_state", 11 },
                        { "com.apple.mobile.backup.domain_changed", 14 },
                        { "com.apple.mobile.application_installed", 15 },
                        { "com.apple.mobile.application_uninstalled", 16 },
                        { "com.apple.mobile.lockdown_cache.attempt_activation", 18 },
                        { "com.apple.itdbprep.notification.ITDBPREP_DID_END", 19 },
                        { "com.apple.language.changed", 20 },
                        { "com.apple.addressbook.preferenceschanged", 21 },
                        { "com.apple.atc.idle", 22 }
                    };
                    s_messageTypeMap = strs;
                }
                // The lookup uses the default ordinal string comparer, so a name that differs only
                // in case is not found and stays Unknow.
                if (s_messageTypeMap.TryGetValue(str, out int num))
                {
                    switch (num)
                    {
                        case 0:
                            {
                                mType = NotificationMessageType.SYNC_CANCEL_REQUEST;
                                break;
                            }
                        case 1:
                            {
                                mType = NotificationMessageType.SYNC_SUSPEND_REQUEST;
                                break;
                            }
                        case 2:
                            {
                                mType = NotificationMessageType.SYNC_RESUME_REQUEST;
                                break;
                            }
                        case 3:
                            {
                                mType = NotificationMessageType.PhoneNumberChanged;
                                break;
                            }
                        case 4:
                            {
                                mType = NotificationMessageType.DeviceNameChanged;
                                break;
                            }
                        case 5:
                            {
                                mType = NotificationMessageType.TimeZoneChanged;
                                break;
                            }
                        case 6:
                            {
                                mType = NotificationMessageType.TrustedHostAttached;
                                break;
                            }
                        case 7:
                            {
                                mType = NotificationMessageType.HostAttached;
                                break;
                            }
                        case 8:
                            {
                                mType = NotificationMessageType.HostDetached;
                                break;
                            }
                        case 9:
                            {
                                mType = NotificationMessageType.RegistrationFailed;
                                break;
                            }
                        case 10:
                            {
                                mType = NotificationMessageType.ActivationState;
                                break;
                            }
                        case 11:
                            {
                                mType = NotificationMessageType.BrickState;
                                break;
                            }
                        case 12:
                            {
                                mType = NotificationMessageType.DiskUsageChanged;
                                break;
                            }
                        case 13:
                            {
                                mType = NotificationMessageType.DS_DomainChanged;
                                break;
                            }
                        case 14:
                            {
                                mType = NotificationMessageType.BackupDomainChanged;
                                break;
                            }
                        case 15:
                            {
                                mType = NotificationMessageType.AppInstalled;
                                break;
                            }
                        case 16:
                            {
                                mType = NotificationMessageType.AppUnInstalled;
                                break;
                            }
                        case 17:
                            {
                                mType = NotificationMessageType.DevelopImageMounted;
                                break;
                            }
                        case 18:
                            {
                                mType = NotificationMessageType.AttempActivation;
                                break;
                            }
                        case 19:
                            {
                                mType = NotificationMessageType.ITDBPREP_DID_END;
                                break;
                            }
                        case 20:
                            {
                                mType = NotificationMessageType.LanguageChanged;
                                break;
                            }
                        case 21:
                            {
                                mType = NotificationMessageType.AddressBookPrefChanged;
                                break;
                            }
                        case 22:
                            {
                                mType = NotificationMessageType.ATCIdle;
                                break;
                            }
                    }
                }
            }
            return mType;
        }

        /// <summary>
        /// Closes the service connection through the base class.
        /// </summary>
        public void Dispose()
        {
            CloseService();
        }
    }
}
