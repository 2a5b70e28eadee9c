/*
 * Verifies signed update documents and moves their content onto disk with checks at each step.
 * FetchAsync reads a size-capped envelope and hands it to Verify, which returns the payload only
 * when the ECDSA signature checks out. DownloadFileAsync streams one release file into a temporary
 * path, checking its size and SHA-256 as it goes. It moves the file over the destination only
 * after the bytes are flushed to disk. CopyToDiskAsync and HashFileAsync are the local
 * counterparts for reusing and checking files already present.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace CyroZo.Core;

/// <summary>
/// The one signed-document format of both feeds: a JSON envelope {"payload": base64, "signature":
/// base64} whose signature is ECDSA P-256 over SHA-256 of the exact payload bytes, DER-encoded as
/// openssl's dgst -sign writes it.
/// </summary>
internal static class SignedFeed
{
    /// <summary>
    /// The envelope is a flat object, so deeper JSON fails as a JsonException and is reported as a
    /// damaged document. Web defaults match "payload" and "signature" to these properties
    /// case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 4 };
    private sealed record Envelope(string? Payload, string? Signature);

    /// <summary>Returns the payload only when its signature holds for the given key.</summary>
    internal static byte[] Verify(byte[] envelope, string? publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(publicKeyPem)) throw new InvalidDataException("Нет ключа проверки обновлений.");
        byte[] payload, signature;
        try
        {
            var document = JsonSerializer.Deserialize<Envelope>(envelope, Json);
            // A missing field decodes from an empty string to an empty array. An empty payload is
            // rejected at the signature check below, and an empty signature fails verification.
            payload = Convert.FromBase64String(document?.Payload ?? "");
            signature = Convert.FromBase64String(document?.Signature ?? "");
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            throw new InvalidDataException("Повреждён подписанный документ обновления.");
        }
        using var key = ECDsa.Create();
        try { key.ImportFromPem(publicKeyPem); }
        catch (ArgumentException) { throw new InvalidDataException("Неверный ключ проверки обновлений."); }
        // Requiring a 256-bit key limits verification to P-256-sized keys. Any other key size is
        // reported the same way as a bad signature. The DER format matches openssl's dgst -sign
        // output.
        if (key.KeySize != 256 || payload.Length == 0 ||
            !key.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException("Подпись документа обновления не прошла проверку.");
        return payload;
    }

    /// <summary>Downloads a signed document of at most limit bytes; returns the envelope and its verified payload.</summary>
    internal static async Task<(byte[] Envelope, byte[] Payload)> FetchAsync(
        HttpClient http, Uri uri, string? publicKeyPem, int limit, CancellationToken token)
    {
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // This rejects early only when the server declares a length. An absent header compares as
        // false, so the loop below still enforces the limit.
        if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("Документ обновления слишком велик.");
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        using var output = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, token)) > 0)
        {
            // The check comes before the write, so the buffer never holds more than limit bytes.
            // With a limit of 100 and chunks of 64 then 64, the second chunk throws at 128.
            if (output.Length + read > limit) throw new InvalidDataException("Документ обновления слишком велик.");
            output.Write(buffer, 0, read);
        }
        var envelope = output.ToArray();
        return (envelope, Verify(envelope, publicKeyPem));
    }

    /// <summary>
    /// Streams uri into a new file at temporary, checking size and SHA-256 as it reads, and then
    /// moves it over destination; a partial or wrong file is removed.
    /// </summary>
    internal static async Task DownloadFileAsync(HttpClient http, Uri uri, string temporary, string destination,
        long size, string sha256, Action<long> received, CancellationToken token)
    {
        Desktop.LauncherStorage.CheckPath(temporary);
        Desktop.LauncherStorage.CheckPath(destination);
        try
        {
            using (var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                // A declared length that disagrees with the manifest stops the download before any
                // temporary file is created.
                if (response.Content.Headers.ContentLength is { } declared && declared != size)
                    throw new InvalidDataException("Размер загруженного файла не совпадает с выпуском.");
                await using var input = await response.Content.ReadAsStreamAsync(token);
                await using var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None,
                    64 * 1024, FileOptions.Asynchronous);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[64 * 1024];
                long total = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, token)) > 0)
                {
                    total += read;
                    // Counting before hashing and writing stops an oversized body at its first
                    // excess chunk, so the disk never takes more than size bytes.
                    if (total > size) throw new InvalidDataException("Размер загруженного файла не совпадает с выпуском.");
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    // The callback gets each chunk's byte count, not a running total, so callers
                    // must add the counts up.
                    received(read);
                }
                if (total != size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Загруженный файл не прошёл проверку.");
                await output.FlushAsync(token);
                // FlushAsync empties the stream buffer, and Flush(true) forces the bytes to disk.
                // The using block then closes the FileShare.None handle, so the move below sees a
                // complete file it is free to rename.
                output.Flush(flushToDisk: true);
            }
            File.Move(temporary, destination, overwrite: true);
        }
        catch
        {
            // This runs for any failure, including cancellation. The destination is replaced only
            // by the final move, so a failed download leaves it as it was.
            if (File.Exists(temporary)) File.Delete(temporary);
            throw;
        }
    }

    /// <summary>Copies source into copy and flushes it to disk, so that a move puts complete bytes in place.</summary>
    internal static async Task CopyToDiskAsync(string source, string copy, CancellationToken token)
    {
        Desktop.LauncherStorage.CheckPath(copy);
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
        await using var output = new FileStream(copy, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous);
        await input.CopyToAsync(output, token);
        output.Flush(flushToDisk: true);
    }

    /// <summary>Hex SHA-256 of a file, uppercase.</summary>
    internal static async Task<string> HashFileAsync(string path, CancellationToken token)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024,
            FileOptions.Asynchronous);
        // Convert.ToHexString yields uppercase, the same case Manifest.Parse stores, although
        // callers may still compare ignoring case.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
    }

    /// <summary>
    /// Sixty-four hex digits are the 32 bytes of a SHA-256 digest. Either case is accepted, and
    /// null fails the pattern.
    /// </summary>
    internal static bool IsSha256(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
}
