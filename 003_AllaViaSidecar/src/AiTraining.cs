namespace AllaVia.Sidecar;

using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Unicode;
using AllaVia.Store;
using AllaVia.Importing;
using AllaVia.ForeignDb;

/// <summary>
/// Optional local-model citations.
/// </summary>
internal sealed record AiHelpCitation(int Topic, string Title, string Quote);

/// <summary>
/// Sources holds the cited topics. ChooseTopic defaults to false when not given.
/// </summary>
internal sealed record AiHelpAnswer(AiHelpCitation[] Sources,
    bool ChooseTopic = false);
