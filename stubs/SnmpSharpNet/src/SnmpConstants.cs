// Stand-in for the SnmpSharpNet library (not served by NuGet): the type tags, names and errors of
// SNMP v2c (RFC 2578, RFC 3416) that SELREFEN.SE.SNMP uses.
namespace SnmpSharpNet
{
    using System;

    public static class SnmpConstants
    {
        public const byte SMI_INTEGER = 0x02;
        public const byte SMI_STRING = 0x04;
        public const byte SMI_NULL = 0x05;
        public const byte SMI_OBJECTID = 0x06;
        public const byte SMI_SEQUENCE = 0x30;
        public const byte SMI_IPADDRESS = 0x40;
        public const byte SMI_COUNTER32 = 0x41;
        public const byte SMI_GAUGE32 = 0x42;
        public const byte SMI_TIMETICKS = 0x43;
        public const byte SMI_COUNTER64 = 0x46;
        public const byte SMI_NOSUCHOBJECT = 0x80;
        public const byte SMI_NOSUCHINSTANCE = 0x81;
        public const byte SMI_ENDOFMIBVIEW = 0x82;

        /// <summary>
        /// The names that a saved MIB file carries as its type column.
        /// </summary>
        public static string GetTypeName(byte type)
        {
            switch (type)
            {
                case SMI_INTEGER: return "Integer32";
                case SMI_STRING: return "OctetString";
                case SMI_NULL: return "Null";
                case SMI_OBJECTID: return "ObjectId";
                case SMI_IPADDRESS: return "IPAddress";
                case SMI_COUNTER32: return "Counter32";
                case SMI_GAUGE32: return "Gauge32";
                case SMI_TIMETICKS: return "TimeTicks";
                case SMI_COUNTER64: return "Counter64";
                case SMI_NOSUCHOBJECT: return "NoSuchObject";
                case SMI_NOSUCHINSTANCE: return "NoSuchInstance";
                case SMI_ENDOFMIBVIEW: return "EndOfMibView";
            }
            return "Unknown";
        }
    }

    public static class SnmpError
    {
        private static readonly string[] names =
        {
            "noError", "tooBig", "noSuchName", "badValue", "readOnly", "genErr", "noAccess", "wrongType",
            "wrongLength", "wrongEncoding", "wrongValue", "noCreation", "inconsistentValue",
            "resourceUnavailable", "commitFailed", "undoFailed", "authorizationError", "notWritable",
            "inconsistentName"
        };

        public static string ErrorMessage(int errorStatus)
        {
            return errorStatus >= 0 && errorStatus < names.Length ? names[errorStatus] : "Unknown error " + errorStatus;
        }
    }

    public class SnmpException : Exception
    {
        public SnmpException(string message) : base(message) { }
    }

    public class SnmpAuthenticationException : SnmpException
    {
        public SnmpAuthenticationException(string message) : base(message) { }
    }

    public class SnmpDecodingException : SnmpException
    {
        public SnmpDecodingException(string message) : base(message) { }
    }

    public class SnmpInvalidPduTypeException : SnmpException
    {
        public SnmpInvalidPduTypeException(string message) : base(message) { }
    }

    public class SnmpInvalidVersionException : SnmpException
    {
        public SnmpInvalidVersionException(string message) : base(message) { }
    }

    public class SnmpNetworkException : SnmpException
    {
        public SnmpNetworkException(string message) : base(message) { }
    }

    /// <summary>
    /// Only SNMPv3 encrypts; v2c never raises this.
    /// </summary>
    public class SnmpPrivacyException : SnmpException
    {
        public SnmpPrivacyException(string message) : base(message) { }
    }
}
