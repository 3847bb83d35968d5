/*
 * Declares four approval choices and a named, cancellable transcriber contract that asynchronously
 * turns a media string into text.
 */
namespace EvviLix.Client;

using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

public enum ApprovalChoice { AllowOnce, AlwaysAllow, Deny, ApproveAll }

public interface ITranscriber
{
    string Name { get; }
    Task<string> Transcribe(string media, CancellationToken ct = default);
}
