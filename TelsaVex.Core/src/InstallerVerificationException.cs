using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TelsaVex.Client.Models;
using TelsaVex.Client.Services;

namespace TelsaVex.Core;

/// <summary>The downloaded installer does not match its signed manifest.
/// Distinct from a network failure: nothing the transport did goes wrong, and a
/// retry of the same package would match just as badly.</summary>
public sealed class InstallerVerificationException : InvalidOperationException
{
    /// <summary>
    /// This derives from InvalidOperationException, so catch it before that base type if you need
    /// to tell a bad package apart from other failures.
    /// </summary>
    public InstallerVerificationException(string message) : base(message) { }
}
