/*
 * Defines the C# forms of values that cross a foreign-function boundary as big-endian byte
 * buffers: a record of five strings, plus three exception families whose variants carry a message
 * and, for server errors, a status code. Each converter class exposes a shared INSTANCE with Read,
 * AllocationSize and Write. AllocationSize gives the byte count a buffer needs before Write fills
 * it. Read must consume fields in exactly the order Write emits them. The error converters put a
 * 4-byte integer tag before each variant's fields, and they also act as call-status error
 * handlers.
 */
using System;
using System.Runtime.CompilerServices;

#pragma warning disable 8019
#pragma warning disable 1573
#pragma warning disable 1591
#nullable enable

namespace WelsaLin {
/// <summary>
/// FfiConverterTypeVersionMetadata encodes the five strings in this declaration order, so adding,
/// removing or reordering a parameter must be mirrored in its Read, AllocationSize and Write.
/// </summary>
record VersionMetadata (
    string osVer, 
    string authVer, 
    string clientVer, 
    string lastVer, 
    string redirectUrl
) {
}
/// <summary>
/// Encodes the record as its five strings back to back, with no tag or length of its own.
/// </summary>
class FfiConverterTypeVersionMetadata: FfiConverterRustBuffer<VersionMetadata> {
    public override VersionMetadata Read(BigEndianStream stream) {
        // C# evaluates arguments left to right, so the strings are read in stream order and land
        // in osVer, authVer, clientVer, lastVer and redirectUrl in turn.
        return new VersionMetadata(
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream)
        );
    }

    /// <summary>
    /// The record's size is simply the sum of its five string sizes, since nothing else is written
    /// for it.
    /// </summary>
    public override int AllocationSize(VersionMetadata value) {
        return
            FfiConverterString.INSTANCE.AllocationSize(value.osVer) +
            FfiConverterString.INSTANCE.AllocationSize(value.authVer) +
            FfiConverterString.INSTANCE.AllocationSize(value.clientVer) +
            FfiConverterString.INSTANCE.AllocationSize(value.lastVer) +
            FfiConverterString.INSTANCE.AllocationSize(value.redirectUrl);
    }

    /// <summary>
    /// The order here must match Read exactly, or every later field would be decoded from the wrong
    /// bytes.
    /// </summary>
    public override void Write(VersionMetadata value, BigEndianStream stream) {
            FfiConverterString.INSTANCE.Write(value.osVer, stream);
            FfiConverterString.INSTANCE.Write(value.authVer, stream);
            FfiConverterString.INSTANCE.Write(value.clientVer, stream);
            FfiConverterString.INSTANCE.Write(value.lastVer, stream);
            FfiConverterString.INSTANCE.Write(value.redirectUrl, stream);
    }
    /// <summary>
    /// One shared instance is used everywhere; the converter holds no state, so reuse is harmless.
    /// </summary>
    public static FfiConverterTypeVersionMetadata INSTANCE = new FfiConverterTypeVersionMetadata();
}

/// <summary>
/// The constructors are private, so only the nested variant classes below, which can reach private
/// members, can derive from this base.
/// </summary>
internal class ApiClientException: UniffiException {
    ApiClientException() {}
    ApiClientException(string Message): base(Message) {}

    public class Network : ApiClientException {
        public string message;
        
        /// <summary>
        /// The exception text gets a "message=" prefix, while the field keeps the raw message text
        /// for callers and for re-encoding.
        /// </summary>
        public Network(string message): base("message=" + message) {
            this.message = message;
        }
    }

    public class InvalidResponse : ApiClientException {
        public string message;
        
        public InvalidResponse(string message): base("message=" + message) {
            this.message = message;
        }
    }

    public class Server : ApiClientException {
        public ushort statusCode;
        public string message;
        
        /// <summary>
        /// For example, statusCode 404 and message "not found" give the exception text
        /// "statusCode=404, message=not found".
        /// </summary>
        public Server(ushort statusCode, string message): base("statusCode=" +  statusCode + ", message=" + message) {
            this.statusCode = statusCode;
            this.message = message;
        }
    }
}
/// <summary>
/// Variant tags are 1 for Network, 2 for InvalidResponse and 3 for Server; Read, AllocationSize and
/// Write must all agree on them.
/// </summary>
class FfiConverterTypeApiClientError : FfiConverterRustBuffer<ApiClientException>, CallStatusErrorHandler<ApiClientException> {
    public override ApiClientException Read(BigEndianStream stream) {
        // The 4-byte tag comes first and decides which fields follow.
        var value = stream.ReadInt();
        switch(value) {
            case 1: return new ApiClientException.Network(FfiConverterString.INSTANCE.Read(stream));
            case 2: return new ApiClientException.InvalidResponse(FfiConverterString.INSTANCE.Read(stream));
            // The status code is read before the message, matching the order Write uses.
            case 3: return new ApiClientException.Server(FfiConverterUInt16.INSTANCE.Read(stream), FfiConverterString.INSTANCE.Read(stream));
            // An unknown tag throws instead of guessing, because the rest of the buffer cannot be
            // interpreted without knowing the variant.
            default: throw new InternalException(String.Format("invalid error value `{0}` in FfiConverterTypeApiClientError.Read", value));
        }
    }

    /// <summary>
    /// The leading 4 counts the int tag; for example, a Network error's size is 4 plus the encoded
    /// size of its message.
    /// </summary>
    public override int AllocationSize(ApiClientException value) {
        switch(value) {
            case ApiClientException.Network variant_value:
                return
                    4 + FfiConverterString.INSTANCE.AllocationSize(variant_value.message);
            case ApiClientException.InvalidResponse variant_value:
                return
                    4 + FfiConverterString.INSTANCE.AllocationSize(variant_value.message);
            case ApiClientException.Server variant_value:
                return
                    4 + FfiConverterUInt16.INSTANCE.AllocationSize(variant_value.statusCode) + FfiConverterString.INSTANCE.AllocationSize(variant_value.message);
        }
        // Reached when no case matches, including a null value, since type patterns never match
        // null.
        throw new InternalException(String.Format("invalid error value `{0}` in FfiConverterTypeApiClientError.AllocationSize", value));
    }

    /// <summary>
    /// Writes the tag and then the variant's fields, in the same order Read expects.
    /// </summary>
    public override void Write(ApiClientException value, BigEndianStream stream) {
        switch(value) {
            case ApiClientException.Network variant_value:
                stream.WriteInt(1);
                FfiConverterString.INSTANCE.Write(variant_value.message, stream);
                break;
            case ApiClientException.InvalidResponse variant_value:
                stream.WriteInt(2);
                FfiConverterString.INSTANCE.Write(variant_value.message, stream);
                break;
            case ApiClientException.Server variant_value:
                stream.WriteInt(3);
                FfiConverterUInt16.INSTANCE.Write(variant_value.statusCode, stream);
                FfiConverterString.INSTANCE.Write(variant_value.message, stream);
                break;
            // Covers null and any ApiClientException that is none of the three known variants.
            default:
                throw new InternalException(String.Format("invalid error value `{0}` in FfiConverterTypeApiClientError.Write", value));
        }
    }
    public static FfiConverterTypeApiClientError INSTANCE = new FfiConverterTypeApiClientError();
}

/// <summary>
/// Has the same three variants and the same wire layout as ApiClientException, but it is a separate
/// type, so catch blocks can tell the two error sources apart.
/// </summary>
internal class BroadcastException: UniffiException {
    BroadcastException() {}
    BroadcastException(string Message): base(Message) {}

    public class Network : BroadcastException {
        public string message;
        
        public Network(string message): base("message=" + message) {
            this.message = message;
        }
    }

    public class InvalidResponse : BroadcastException {
        public string message;
        
        public InvalidResponse(string message): base("message=" + message) {
            this.message = message;
        }
    }

    public class Server : BroadcastException {
        public ushort statusCode;
        public string message;
        
        public Server(ushort statusCode, string message): base("statusCode=" +  statusCode + ", message=" + message) {
            this.statusCode = statusCode;
            this.message = message;
        }
    }
}
/// <summary>
/// Uses the same tags, 1 Network, 2 InvalidResponse and 3 Server, but for the BroadcastException
/// variants.
/// </summary>
class FfiConverterTypeBroadcastError : FfiConverterRustBuffer<BroadcastException>, CallStatusErrorHandler<BroadcastException> {
    public override BroadcastException Read(BigEndianStream stream) {
        var value = stream.ReadInt();
        switch(value) {
            case 1: return new BroadcastException.Network(FfiConverterString.INSTANCE.Read(stream));
            case 2: return new BroadcastException.InvalidResponse(FfiConverterString.INSTANCE.Read(stream));
            // The UInt16 status code comes before the message, as in Write.
            case 3: return new BroadcastException.Server(FfiConverterUInt16.INSTANCE.Read(stream), FfiConverterString.INSTANCE.Read(stream));
            default: throw new InternalException(String.Format("invalid error value `{0}` in FfiConverterTypeBroadcastError.Read", value));
        }
    }

    /// <summary>
    /// Each size includes 4 bytes for the tag plus the variant's fields.
    /// </summary>
    public override int AllocationSize(BroadcastException value) {
        switch(value) {
            case BroadcastException.Network variant_value:
                return
                    4 + FfiConverterString.INSTANCE.AllocationSize(variant_value.message);
            case BroadcastException.InvalidResponse variant_value:
                return
                    4 + FfiConverterString.INSTANCE.AllocationSize(variant_value.message);
            case BroadcastException.Server variant_value:
                return
                    4 + FfiConverterUInt16.INSTANCE.AllocationSize(variant_value.statusCode) + FfiConverterString.INSTANCE.AllocationSize(variant_value.message);
        }
        // A null or unmatched value falls through the switch to this throw.
        throw new InternalException(String.Format("invalid error value `{0}` in FfiConverterTypeBroadcastError.AllocationSize", value));
    }

    /// <summary>
    /// The tag and field order here must stay in step with Read.
    /// </summary>
    public override void Write(BroadcastException value, BigEndianStream stream) {
        switch(value) {
            case BroadcastException.Network variant_value:
                stream.WriteInt(1);
                FfiConverterString.INSTANCE.Write(variant_value.message, stream);
                break;
            case BroadcastException.InvalidResponse variant_value:
                stream.WriteInt(2);
                FfiConverterString.INSTANCE.Write(variant_value.message, stream);
                break;
            case BroadcastException.Server variant_value:
                stream.WriteInt(3);
                FfiConverterUInt16.INSTANCE.Write(variant_value.statusCode, stream);
                FfiConverterString.INSTANCE.Write(variant_value.message, stream);
                break;
            default:
                throw new InternalException(String.Format("invalid error value `{0}` in FfiConverterTypeBroadcastError.Write", value));
        }
    }
    public static FfiConverterTypeBroadcastError INSTANCE = new FfiConverterTypeBroadcastError();
}

/// <summary>
/// Has four variants, Database, Cipher, InvalidQuery and Internal, each carrying only a message
/// string; the constructors are private, so only these nested classes derive from it.
/// </summary>
internal class DbException: UniffiException {
    DbException() {}
    DbException(string Message): base(Message) {}

    public class Database : DbException {
        public string message;
        
        public Database(string message): base("message=" + message) {
            this.message = message;
        }
    }

    public class Cipher : DbException {
        public string message;
        
        public Cipher(string message): base("message=" + message) {
            this.message = message;
        }
    }

    public class InvalidQuery : DbException {
        public string message;
        
        public InvalidQuery(string message): base("message=" + message) {
            this.message = message;
        }
    }

    /// <summary>
    /// This nested class is DbException.Internal, which is a different type from the
    /// InternalException that the converters throw.
    /// </summary>
    public class Internal : DbException {
        public string message;
        
        public Internal(string message): base("message=" + message) {
            this.message = message;
        }
    }
}
}
