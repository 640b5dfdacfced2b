/*
 * Wraps a native recovery-mode device handle as an iDeviceInfo. The constructor only stores the
 * handle and sets empty defaults. ConnectToPhone then reads an IMEI, a serial number, a product id
 * and the ECID through native calls. PhoneType turns the product id into a label. Most capability
 * members return fixed values: false flags, null service objects and an empty version. Equality,
 * the native calls and the reboot helpers all work on the same stored handle.
 */
using System;
using System.Runtime.InteropServices;
using MobileDeviceInterop;
using MileLia.CFLib;

namespace MileLia
{
    /// <summary>
    /// Represents a device that is in recovery mode, so only identity data can be read from it and
    /// no device services are offered.
    /// </summary>
    public class iPhoneRecovery : iDeviceInfo
    {
        string serialNumber;
        string productType;
        string uuid;
        /// <summary>
        /// Stays 0 until ConnectToPhone reads it, and also stays 0 if that read throws.
        /// </summary>
        long ecid;
        /// <summary>
        /// The native handle given to the constructor; every native call here passes it, and Equals
        /// compares instances by it.
        /// </summary>
        IntPtr recoveryClientPtr;

        /// <summary>
        /// Returns uuid, which ConnectToPhone fills from the device serial number; before a
        /// successful connect it is the empty string.
        /// </summary>
        public override string IdentifyerForStatistical
        {
            get { return uuid; }
        }

        //----------------------------------------------------------------------------------------------------
        /// <summary>Indicates device's connection mode </summary>
        //----------------------------------------------------------------------------------------------------
        public override ConnectMode ConnectMode
        {
            get
            {
                return ConnectMode.Recovery;
            }
        }

        //----------------------------------------------------------------------------------------------------
        /// <summary>Indicates there is connection to device</summary>
        //----------------------------------------------------------------------------------------------------
        public override bool IsConnected
        {
            get
            {
                // Always true, whether or not ConnectToPhone has been called or has succeeded.
                return true;
            }
        }

        public override bool IsJailbreaked
        {
            get
            {
                return false;
            }
        }

        public override bool IsActivated
        {
            get
            {
                return false;
            }
        }

        //----------------------------------------------------------------------------------------------------
        /// <summary>Device's Unique Device Identity</summary>
        //----------------------------------------------------------------------------------------------------
        public override string UUID
        {
            get
            {
                return uuid;
            }
        }

        //----------------------------------------------------------------------------------------------------
        /// <summary>Device's Type such as iP1,1; iP2,1...</summary>
        //----------------------------------------------------------------------------------------------------
        public override string DeviceType
        {
            get
            {
                return productType;
            }
        }

        //----------------------------------------------------------------------------------------------------
        /// <summary>Device's name</summary>
        //----------------------------------------------------------------------------------------------------
        public override string DeviceName
        {
            get
            {
                // A fixed name; a recovery-mode device reports no user-set name here.
                return "recovery";
            }
        }

        /// <summary>Device's version number</summary>
        public override int VersionNumber
        {
            get
            {
                // Recovery mode reports no firmware version, so the number is 0 and the Version
                // string is empty.
                return 0;
            }
        }

        /// <summary>Device's version</summary>
        public override String Version
        {
            get
            {
                return "";
            }
        }

        /// <summary>Device's ECID</summary>
        public long ECID
        {
            get
            {
                return ecid;
            }
        }

        /// <summary>
        /// Returns uuid, the value copied by AMRecoveryModeDeviceCopySerialNumber, not the
        /// serialNumber field, which holds the IMEI result.
        /// </summary>
        public override string SerialNumber
        {
            get
            {
                return uuid;
            }
        }

        public override bool IsSimInsterted
        {
            get
            {
                return false;
            }
        }

        public override bool ProhibitAppInstall
        {
            get
            {
                // Always true, so callers are told not to install apps on a device in this mode.
                return true;
            }
        }

        public override SpringBoardCore SpringBoardClient
        {
            get
            {
                // This and the other service properties below return null, so callers must check
                // for null before using them on a recovery device.
                return null;
            }
        }

        public override InstallationProxyCore InstallationProxyCore
        {
            get
            {
                return null;
            }
        }

        public override IDeviceFileSystem MediaFileSystem
        {
            get
            {
                return null;
            }
        }

        public override IDeviceFileSystem RootFileSystem
        {
            get
            {
                return null;
            }
        }

        public override AppVendFolderManager VendFolderManager
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Makes no native call, so every string property returns "" until ConnectToPhone succeeds.
        /// </summary>
        public iPhoneRecovery(IntPtr device):base()
        {
            serialNumber = "";
            productType = "";
            uuid = "";
            recoveryClientPtr = device;
        }

        /// <summary>Connect to phone</summary>
        public override bool ConnectToPhone()
        {
            try
            {
                IntPtr ptr;

                // If the IMEI copy returns a null pointer, it is skipped and serialNumber keeps
                // "".
                ptr = MobileDeviceNative.AMRecoveryModeDeviceCopyIMEI(recoveryClientPtr);
                if (ptr != IntPtr.Zero)
                {
                    serialNumber = CFConverter.FromCFObject(ptr).ToString();
                }

                // A null pointer leaves uuid as "", which then also serves as SerialNumber and the
                // statistics identifier.
                ptr = MobileDeviceNative.AMRecoveryModeDeviceCopySerialNumber(recoveryClientPtr);
                if (ptr != IntPtr.Zero)
                {
                    uuid = CFConverter.FromCFObject(ptr).ToString();
                }

                // The native product id comes back in an IntPtr and is cast to int, then mapped to
                // a label by PhoneType.
                ptr = MobileDeviceNative.AMRecoveryModeDeviceGetProductType(recoveryClientPtr);
                productType = PhoneType((int)ptr);

                // Reads the ECID straight out of the native recovery-device structure at byte
                // offset 0x58 as a 64-bit value, so it depends on that structure's layout; an
                // unreadable address throws and is caught below, leaving ecid at 0.
                ecid = Marshal.ReadInt64(recoveryClientPtr, 0x58);

            }
            catch (Exception ex)
            {
                // Errors are logged and reported as failure; fields not yet read keep their
                // constructor values ("" for strings, 0 for ecid).
                Console.WriteLine("ConnectToPhone: " + ex.Message);
                return false;
            }

            // Reached only when every read above finished without throwing.
            return true;
        }

        /// <summary>Disconnect from phone</summary>
        public override void DisconnectFromPhone()
        {
        }

        /// <summary>Assert the equality of two instances</summary>
        /// <param name="obj">One instance</param>
        /// <returns>ture if equal</returns>
        public override bool Equals(iDeviceInfo obj)
        {
            // Any object that is not an iPhoneRecovery, including null, is unequal; two wrappers
            // around the same handle are equal even if neither has connected.
            iPhoneRecovery ep = obj as iPhoneRecovery;
            return ep != null && ep.recoveryClientPtr == this.recoveryClientPtr;
        }

        public override string ToString()
        {
            // For example, product type "PRODUCT_TYPE_11490" and uuid "X1" give
            // "PRODUCT_TYPE_11490,Serial:X1"; before connecting, the result is ",Serial:".
            return this.productType + ",Serial:" + this.uuid;
        }

        public int SetAutoBoot()
        {
            // Passes 1 as the auto-boot setting and returns the native status code unchanged,
            // without checking it.
            return MobileDeviceNative.AMRecoveryModeDeviceSetAutoBoot(recoveryClientPtr, 1);
        }

        public void Reboot()
        {
            // Any result of the native reboot call is ignored.
            MobileDeviceNative.AMRecoveryModeDeviceReboot(recoveryClientPtr);
        }

        /// <summary>
        /// Maps a product id to a fixed label with a switch, so the first matching case decides the
        /// result and an id without a case falls to the default.
        /// </summary>
        private string PhoneType(int productId)
        {
            switch (productId)
            {
                case 0x8720: return "PRODUCT_TYPE_12130";
                case 0x8920: return "PRODUCT_TYPE_11490";
                case 0x8930: return "PRODUCT_TYPE_11536";
                case 0x8942: return "PRODUCT_TYPE_12334";
                case 0x8945: return "PRODUCT_TYPE_11124";
                case 0x8950: return "PRODUCT_TYPE_11758";
                case 0x8955: return "PRODUCT_TYPE_10922";

                // Stacked cases share one label, so 0x2008922 and 0x3008922 both give
                // "PRODUCT_TYPE_12242".
                case 0x2008922:
                case 0x3008922: return "PRODUCT_TYPE_12242";
                case 0x2008930:
                case 0x3008930: return "PRODUCT_TYPE_11316";
                case 0x2008940:
                case 0x3008940: return "PRODUCT_TYPE_11228";
                case 0x2008945: return "PRODUCT_TYPE_11078";
                case 0x2008950: return "PRODUCT_TYPE_11800";
                case 0x2008955: return "PRODUCT_TYPE_10940";
                case 0x4008930: return "PRODUCT_TYPE_11558";
                case 0x4008940: return "PRODUCT_TYPE_11158";
                case 0x4008945: return "PRODUCT_TYPE_11030";
                case 0x4008955: return "PRODUCT_TYPE_10986";
                case 0x6008930:
                case 0x7008930: return "PRODUCT_TYPE_11608";
                case 0x6008940: return "PRODUCT_TYPE_11176";
                case 0x6008942: return "PRODUCT_TYPE_11278";
                case 0x8008930: return "PRODUCT_TYPE_12288";
                case 0x8008940: return "PRODUCT_TYPE_11658";
                case 0xA008942: return "PRODUCT_TYPE_10550";
                case 0xC008942: return "PRODUCT_TYPE_10596";
                case 0xE008942: return "PRODUCT_TYPE_10652";
                case 0x10008930: return "PRODUCT_TYPE_10512";
                case 0x11008930: return "PRODUCT_TYPE_25304";

                // All three of these ids give the same label.
                case 0x12220000:
                case 0x12223100:
                case 0x12803100: return "PRODUCT_TYPE_11446";
                case 0x12801100: return "PRODUCT_TYPE_11400";
                // Unknown ids come back as their decimal text, for example 0x8900 gives "35072".
                default: return productId.ToString();
            }
        }
    }
}
