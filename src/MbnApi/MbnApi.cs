/*
 * Declares COM interop types for the Windows Mobile Broadband API: device interfaces, subscriber
 * data, connection profiles, connections, radio, signal, SMS and PIN objects, plus the enums and
 * structs they return. IMbnInterfaceManager.GetInterfaces yields IMbnInterface objects. Each of
 * these is queried for capabilities, subscriber data, ready state and home provider, and can be
 * passed to IMbnConnectionProfileManager.GetConnectionProfiles. Every interface is IUnknown-based,
 * so calls bind to vtable slots by declaration order, and the _VtblGap members skip the slots of
 * undeclared methods. Reordering members or changing a gap count makes calls land on the wrong
 * native method.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MbnApi
{
    /// <summary>
    /// TypeIdentifier with the Guid lets the runtime treat this declaration as equivalent to any
    /// type with the same interface identity, so the Guid must stay exact.
    /// </summary>
    [
    ComImport,
    TypeIdentifier,
    Guid("DCBBBAB6-2001-4BBB-AAEE-338E368AF6FA"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    ]
    public interface IMbnInterface
    {
        [DispId(5134)]
        string InterfaceID
        {
            // The native BSTR is converted to a string and freed by the marshaler, so callers get
            // no handle to release.
            [return : MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Without PreserveSig, a failing HRESULT from this or any other method here is thrown as a
        /// COMException instead of being returned.
        /// </summary>
        MBN_INTERFACE_CAPS GetInterfaceCapability();

        [return: MarshalAs(UnmanagedType.Interface)]
        IMbnSubscriberInformation GetSubscriberInformation();

        MBN_READY_STATE GetReadyState();

        /// <summary>
        /// Reserves one vtable slot between GetReadyState and GetHomeProvider; without it
        /// GetHomeProvider would call the skipped native method.
        /// </summary>
        [SpecialName]
        void _VtblGap1_1();

        MBN_PROVIDER GetHomeProvider();
    }

    [
    ComImport,
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("459ECC43-BCF5-11DC-A8A8-001321F1405F"),
    TypeIdentifier,
    ]
    public interface IMbnSubscriberInformation
    {
        [DispId(1294)]
        string SubscriberID
        {
            [return : MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(1295)]
        string SimIccID
        {
            [return : MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(1537)]
        Array TelephoneNumbers
        {
            get;
        }
    }

    [
    ComImport,
    TypeIdentifier,
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("DCBBBAB6-201B-4BBB-AAEE-338E368AF6FA"),
    ]
    public interface IMbnInterfaceManager
    {
        /// <summary>
        /// Reserves the first vtable slot after IUnknown so GetInterfaces binds to the second
        /// method.
        /// </summary>
        [SpecialName]
        void _VtblGap1_1();

        /// <summary>
        /// The SAFEARRAY holds IUnknown pointers; callers cast each element of the returned Array
        /// to IMbnInterface.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UNKNOWN, SafeArrayUserDefinedSubType=typeof(IMbnInterface))]
        Array GetInterfaces();
    }

    [
    ComImport,
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    TypeIdentifier,
    Guid("DCBBBAB6-2010-4BBB-AAEE-338E368AF6FA"),
    ]
    public interface IMbnConnectionProfile
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetProfileXmlData();
    }

    [
    ComImport,
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("DCBBBAB6-200F-4BBB-AAEE-338E368AF6FA"),
    TypeIdentifier,
    ]
    public interface IMbnConnectionProfileManager
    {
        /// <summary>
        /// Takes an IMbnInterface, such as one from GetInterfaces, and returns its profiles as
        /// IMbnConnectionProfile elements.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UNKNOWN, SafeArrayUserDefinedSubType=typeof(IMbnConnectionProfile))]
        Array GetConnectionProfiles([In, MarshalAs(UnmanagedType.Interface)] IMbnInterface mbnInterface);
    }

    [
    ComImport,
    Guid("DCBBBAB6-201D-4BBB-AAEE-338E368AF6FA"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    TypeIdentifier,
    ]
    public interface IMbnConnectionManager
    {
        /// <summary>
        /// Skips one vtable slot so GetConnections binds to the second declared method.
        /// </summary>
        [SpecialName]
        void _VtblGap1_1();

        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UNKNOWN, SafeArrayUserDefinedSubType=typeof(IMbnConnection))]
        Array GetConnections();
    }

    [
    ComImport,
    TypeIdentifier,
    Guid("DCBBBAB6-200D-4BBB-AAEE-338E368AF6FA"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    ]
    public interface IMbnConnection
    {
        /// <summary>
        /// Skips four vtable slots, which makes GetConnectionState the fifth method after IUnknown;
        /// changing the count shifts all three calls below.
        /// </summary>
        [SpecialName]
        void _VtblGap1_4();

        /// <summary>
        /// Both values come back through out parameters; ProfileName arrives as a BSTR and is
        /// converted to a string.
        /// </summary>
        void GetConnectionState(out MBN_ACTIVATION_STATE ConnectionState, [MarshalAs(UnmanagedType.BStr)] out string ProfileName);

        MBN_VOICE_CALL_STATE GetVoiceCallState();

        uint GetActivationNetworkError();
    }

    [
    ComImport,
    TypeIdentifier,
    Guid("DCCCCAB6-201F-4BBB-AAEE-338E368AF6FA"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    ]
    public interface IMbnRadio
    {
        /// <summary>
        /// Property getters take vtable slots in declaration order, so SoftwareRadioState must stay
        /// ahead of HardwareRadioState.
        /// </summary>
        [DispId(5379)]
        MBN_RADIO SoftwareRadioState
        {
            get;
        }

        [DispId(5380)]
        MBN_RADIO HardwareRadioState
        {
            get;
        }
    }

    [
    ComImport,
    Guid("DCBBBAB6-2003-4BBB-AAEE-338E368AF6FA"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    TypeIdentifier,
    ]
    public interface IMbnSignal
    {
        uint GetSignalStrength();

        uint GetSignalError();
    }

    [
    ComImport,
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    TypeIdentifier,
    Guid("DCBBBAB6-2015-4BBB-AAEE-338E368AF6FA"),
    ]
    public interface IMbnSms
    {
        [return: MarshalAs(UnmanagedType.Interface)]
        IMbnSmsConfiguration GetSmsConfiguration();

        /// <summary>
        /// Skips six vtable slots between GetSmsConfiguration and GetSmsStatus, so GetSmsStatus is
        /// the eighth method after IUnknown.
        /// </summary>
        [SpecialName]
        void _VtblGap1_6();

        /// <summary>
        /// The callee fills the struct, whose sequential 4-byte-packed layout must match the native
        /// one.
        /// </summary>
        void GetSmsStatus(out MBN_SMS_STATUS_INFO smsStatusInfo);
    }

    [
    ComImport,
    TypeIdentifier,
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("DCBBBAB6-2012-4BBB-AAEE-338E368AF6FA"),
    ]
    public interface IMbnSmsConfiguration
    {
        /// <summary>
        /// Getter and setter fill consecutive slots; the getter returns a BSTR while the setter
        /// passes a null-terminated UTF-16 string.
        /// </summary>
        [DispId(2052)]
        string ServiceCenterAddress
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In, MarshalAs(UnmanagedType.LPWStr)]
            set;
        }

        [DispId(2054)]
        uint MaxMessageIndex
        {
            get;
        }

        [DispId(2055)]
        uint CdmaShortMsgSize
        {
            get;
        }

        /// <summary>
        /// The value crosses the boundary as the enum's integer in both directions.
        /// </summary>
        [DispId(2053)]
        MBN_SMS_FORMAT SmsFormat
        {
            get;
            [param: In]
            set;
        }
    }

    [
    ComImport,
    Guid("DCBBBAB6-2007-4BBB-AAEE-338E368AF6FA"),
    TypeIdentifier,
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    ]
    public interface IMbnPin
    {
        [DispId(1032)]
        MBN_PIN_TYPE pinType
        {
            get;
        }

        /// <summary>
        /// Skips three vtable slots, so PinMode is the fifth method after IUnknown.
        /// </summary>
        [SpecialName]
        void _VtblGap1_3();

        [DispId(1030)]
        MBN_PIN_MODE PinMode
        {
            get;
        }
    }

    [
    ComImport,
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("DCBBBAB6-2005-4BBB-AAEE-338E368AF6FA"),
    TypeIdentifier,
    ]
    public interface IMbnPinManager
    {
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UNKNOWN, SafeArrayUserDefinedSubType=typeof(IMbnPin))]
        Array GetPinList();
    }

    /// <summary>
    /// Enums cross COM as integers; TypeIdentifier with a scope and name makes this enum equivalent
    /// to the same-named type elsewhere.
    /// </summary>
    [
    Guid("DCBBBAB6-6003-4BBB-AAEE-338E368AF6FA"),
    TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_READY_STATE")
    ]
    public enum MBN_READY_STATE
    {
        /// <summary>
        /// Values are implicit and run from 0 to 7 in declaration order, so
        /// MBN_READY_STATE_DEVICE_BLOCKED is 7; inserting a member shifts every later value away
        /// from the native one.
        /// </summary>
        MBN_READY_STATE_OFF,
        MBN_READY_STATE_INITIALIZED,
        MBN_READY_STATE_SIM_NOT_INSERTED,
        MBN_READY_STATE_BAD_SIM,
        MBN_READY_STATE_FAILURE,
        MBN_READY_STATE_NOT_ACTIVATED,
        MBN_READY_STATE_DEVICE_LOCKED,
        MBN_READY_STATE_DEVICE_BLOCKED
    }

    [
    Guid("DCBBBAB6-6005-4BBB-AAEE-338E368AF6FA"),
    TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_PIN_TYPE")
    ]
    public enum MBN_PIN_TYPE
    {
        /// <summary>
        /// Implicit values from 0: MBN_PIN_TYPE_NONE is 0 and MBN_PIN_TYPE_SUBSIDY_LOCK is 10.
        /// </summary>
        MBN_PIN_TYPE_NONE,
        MBN_PIN_TYPE_CUSTOM,
        MBN_PIN_TYPE_PIN1,
        MBN_PIN_TYPE_PIN2,
        MBN_PIN_TYPE_DEVICE_SIM_PIN,
        MBN_PIN_TYPE_DEVICE_FIRST_SIM_PIN,
        MBN_PIN_TYPE_NETWORK_PIN,
        MBN_PIN_TYPE_NETWORK_SUBSET_PIN,
        MBN_PIN_TYPE_SVC_PROVIDER_PIN,
        MBN_PIN_TYPE_CORPORATE_PIN,
        MBN_PIN_TYPE_SUBSIDY_LOCK
    }

    [
    Guid("BD8A2871-BDCD-11DC-A8A8-001321F1405F"),
    TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_PIN_MODE")
    ]
    public enum MBN_PIN_MODE
    {
        /// <summary>
        /// Numbering starts at 1, so MBN_PIN_MODE_DISABLED is 2 and default(MBN_PIN_MODE), which is
        /// 0, matches no member.
        /// </summary>
        MBN_PIN_MODE_ENABLED = 1,
        MBN_PIN_MODE_DISABLED
    }

    [
    Guid("EFB7C00D-BDCD-11DC-A8A8-001321F1405F"),
    TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_ACTIVATION_STATE")
    ]
    public enum MBN_ACTIVATION_STATE
    {
        MBN_ACTIVATION_STATE_NONE,
        MBN_ACTIVATION_STATE_ACTIVATED,
        MBN_ACTIVATION_STATE_ACTIVATING,
        MBN_ACTIVATION_STATE_DEACTIVATED,
        MBN_ACTIVATION_STATE_DEACTIVATING
    }

    [
    Guid("DCBBBAB6-6002-4BBB-AAEE-338E368AF6FA"),
    TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_CELLULAR_CLASS")
    ]
    public enum MBN_CELLULAR_CLASS
    {
        MBN_CELLULAR_CLASS_NONE,
        MBN_CELLULAR_CLASS_GSM,
        MBN_CELLULAR_CLASS_CDMA
    }

    [
    Guid("532A3FE4-BDE6-11DC-A8A8-001321F1405F"),
    TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_RADIO")
    ]
    public enum MBN_RADIO
    {
        MBN_RADIO_OFF,
        MBN_RADIO_ON
    }

    /// <summary>
    /// Sequential layout with 4-byte packing; field order and types must mirror the native struct,
    /// since the marshaler copies fields by position.
    /// </summary>
    [
    Guid("CD1A4B17-BDC9-11DC-A8A8-001321F1405F"),
    StructLayout(LayoutKind.Sequential, Pack=0x4), TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_INTERFACE_CAPS")
    ]
    public struct MBN_INTERFACE_CAPS
    {
        public MBN_CELLULAR_CLASS cellularClass;

        public MBN_VOICE_CLASS voiceClass;

        public uint dataClass;

        /// <summary>
        /// Each BStr field is marshaled as a native BSTR pointer and converted to a string.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string customDataClass;

        public uint gsmBandClass;

        public uint cdmaBandClass;

        [MarshalAs(UnmanagedType.BStr)]
        public string customBandClass;

        public uint smsCaps;

        public uint controlCaps;

        [MarshalAs(UnmanagedType.BStr)]
        public string deviceID;

        [MarshalAs(UnmanagedType.BStr)]
        public string manufacturer;

        [MarshalAs(UnmanagedType.BStr)]
        public string model;

        [MarshalAs(UnmanagedType.BStr)]
        public string firmwareInfo;
    }

    [
    Guid("DCBBBAB6-9005-4BBB-AAEE-338E368AF6FA"),
    StructLayout(LayoutKind.Sequential, Pack=0x4), TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_PROVIDER")
    ]
    public struct MBN_PROVIDER
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string providerID;

        public uint providerState;

        [MarshalAs(UnmanagedType.BStr)]
        public string providerName;

        public uint dataClass;
    }

    /// <summary>
    /// Declared without a Guid attribute, so equivalence rests on the scope and name given to
    /// TypeIdentifier.
    /// </summary>
    [
    TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_VOICE_CLASS")
    ]
    public enum MBN_VOICE_CLASS
    {
        MBN_VOICE_CLASS_NONE,
        MBN_VOICE_CLASS_NO_VOICE,
        MBN_VOICE_CLASS_SEPARATE_VOICE_DATA,
        MBN_VOICE_CLASS_SIMULTANEOUS_VOICE_DATA
    }

    [
    TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_VOICE_CALL_STATE")
    ]
    public enum MBN_VOICE_CALL_STATE
    {
        MBN_VOICE_CALL_STATE_NONE,
        MBN_VOICE_CALL_STATE_IN_PROGRESS,
        MBN_VOICE_CALL_STATE_HANGUP
    }

    [
    TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_SMS_FORMAT")
    ]
    public enum MBN_SMS_FORMAT
    {
        MBN_SMS_FORMAT_NONE,
        MBN_SMS_FORMAT_PDU,
        MBN_SMS_FORMAT_TEXT
    }

    [
    StructLayout(LayoutKind.Sequential, Pack=0x4), TypeIdentifier("dcbbbab6-0001-4bbb-aaee-338e368af6fa", "MbnApi.MBN_SMS_STATUS_INFO")
    ]
    public struct MBN_SMS_STATUS_INFO
    {
        /// <summary>
        /// Two 4-byte fields in order, flag then messageIndex, filled by GetSmsStatus.
        /// </summary>
        public uint flag;

        public uint messageIndex;
    }
}
