/*
 * Protocol error codes. The first five match the standard JSON-RPC 2.0 values. The rest, from
 * -30000 down, group size, chunk, binary and authentication failures by hundreds.
 */
namespace Belvario.LedProtocol;

/// <summary>
/// Protocol error codes.
/// </summary>
public enum GaltavelErrorCode
{
    ParseError = -32700,
    InvalidRequest = -32600,
    MethodNotFound = -32601,
    InvalidParams = -32602,
    InternalError = -32603,
    EnvelopeSizeLimit = -30000,
    BatchSizeLimit = -30001,
    ChunkFragmentTimeout = -30002,
    BinaryChecksumMismatch = -30100,
    BinaryTooLarge = -30101,
    AuthHmacInvalid = -30200,
    AuthReplayDetected = -30201,
    AuthNonceMissing = -30202,
}
