/*
 * Attaches embedded tag artwork to Sound entities as shared 48x48 JPEG thumbnails, one per
 * library, and reads those thumbnails back. ApplyAlbumArt hashes the raw bytes and checks an
 * in-memory cache, then the AlbumArts rows of this library. It resizes and adds a new row only
 * when both miss. The row is only added to the context, so saving is up to the caller. The static
 * readers return stored thumbnail bytes by sound id or by a set of art ids.
 */
using Microsoft.EntityFrameworkCore;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using SoundManager.DB;
using SoundManager.Model;
using System.Security.Cryptography;

namespace SoundManager;

/// <summary>
/// Each instance is bound to one library id and one context, and its cache may point at unsaved
/// entities of that context.
/// </summary>
public class AlbumArtService(int soundLibraryId, AppDbContext db)
{
    private const int ThumbnailWidth = 48;
    private const int ThumbnailHeight = 48;
    private const int ThumbnailReadBatchSize = 128;
    private const float JpegQuality = 0.8f;
    private readonly int soundLibraryId = soundLibraryId;
    private readonly AppDbContext db = db ?? throw new ArgumentNullException(nameof(db));
    /// <summary>
    /// Keyed by the hex MD5 of the raw art bytes, so art repeated within a batch costs one query or
    /// one resize.
    /// </summary>
    private readonly Dictionary<string, AlbumArtReference> hashToReferenceCache = new();

    public void ApplyAlbumArt(Sound sound, byte[]? rawBytes)
    {
        ArgumentNullException.ThrowIfNull(sound);
        // Null or empty art does nothing, and the sound's existing art fields are left as they
        // are.
        if (rawBytes == null || rawBytes.Length == 0) {
            return;
        }

        // The same 32-character uppercase hex string is both the cache key and the value compared
        // with AlbumArt.Hash.
        var hash = Convert.ToHexString(MD5.HashData(rawBytes));
        if (hashToReferenceCache.TryGetValue(hash, out var cachedReference)) {
            ApplyReference(sound, cachedReference);
            return;
        }

        // Projects only the id so the blob is not loaded, and scopes the match to this library, so
        // identical art in another library gets its own row.
        var existingId = db.AlbumArts
            .AsNoTracking()
            .Where(a => a.SoundLibraryId == soundLibraryId && a.Hash == hash)
            .Select(a => (int?)a.Id)
            .FirstOrDefault();

        if (existingId is not null) {
            var reference = new AlbumArtReference(existingId, null);
            hashToReferenceCache[hash] = reference;
            ApplyReference(sound, reference);
            return;
        }

        // Tag art is stored once per library and referenced by every matching track.
        var resizedBytes = ResizeToJpeg(rawBytes);
        // If decoding or encoding fails, the sound gets no art and nothing is cached, so the same
        // bytes are tried again on the next call.
        if (resizedBytes == null) {
            return;
        }

        var entity = new AlbumArt
        {
            SoundLibraryId = soundLibraryId,
            Hash = hash,
            Data = resizedBytes,
            Width = ThumbnailWidth,
            Height = ThumbnailHeight,
            CreatedAt = DateTime.UtcNow
        };

        db.AlbumArts.Add(entity);
        // An unsaved entity has no key yet, so the reference carries the entity itself, and later
        // sounds in this batch with the same hash share that one pending row.
        var pendingReference = new AlbumArtReference(null, entity);
        hashToReferenceCache[hash] = pendingReference;
        ApplyReference(sound, pendingReference);
    }

    /// <summary>
    /// Drops every cached reference, pending entities included, so a later batch queries the
    /// database instead of reusing them.
    /// </summary>
    public void CompleteBatch()
    {
        hashToReferenceCache.Clear();
    }

    /// <summary>
    /// Uses the entity's key once it has one (Id &gt; 0, as after a save). For a still-unsaved
    /// entity it sets the navigation property so the key is filled in on save. Otherwise it uses
    /// the id found by the query.
    /// </summary>
    private static void ApplyReference(Sound sound, AlbumArtReference reference)
    {
        if (reference.Entity is { Id: > 0 } persistentEntity) {
            sound.AlbumArtId = persistentEntity.Id;
        }
        else if (reference.Entity is not null) {
            sound.AlbumArt = reference.Entity;
        }
        else {
            sound.AlbumArtId = reference.Id;
        }
    }

    private static byte[]? ResizeToJpeg(byte[] rawBytes)
    {
        try {
            using var image = SixLabors.ImageSharp.Image.Load(rawBytes);
            // Both sizes are fixed, so non-square art is stretched rather than cropped.
            image.Mutate(x => x.Resize(ThumbnailWidth, ThumbnailHeight));
            using var ms = new MemoryStream();
            // (int)(0.8f * 100) gives encoder quality 80.
            image.Save(ms, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder
            {
                Quality = (int)(JpegQuality * 100)
            });
            return ms.ToArray();
        }
        catch {
            return null;
        }
    }

    /// <summary>
    /// Reads through the shared AppDbContext.Instance, and returns null when the sound is missing
    /// or has no art.
    /// </summary>
    public static byte[]? GetThumbnail(int soundId)
    {
        var db = AppDbContext.Instance;
        return db.Sounds
            .AsNoTracking()
            .Where(s => s.Id == soundId)
            .Select(s => s.AlbumArt == null ? null : s.AlbumArt.Data)
            .FirstOrDefault();
    }

    public static string? GetThumbnailUri(int soundId)
    {
        var bytes = GetThumbnail(soundId);
        if (bytes == null || bytes.Length == 0) {
            return null;
        }

        return "data:image/jpeg;base64," + Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Ids that are zero or negative, unknown, or tied to empty data get no entry, so a missing key
    /// means no thumbnail.
    /// </summary>
    public static async Task<IReadOnlyDictionary<int, byte[]>> GetThumbnailsAsync(
        IReadOnlyCollection<int> albumArtIds,
        CancellationToken cancellationToken = default)
    {
        var ids = albumArtIds.Where(id => id > 0).Distinct().ToArray();
        if (ids.Length == 0) {
            return new Dictionary<int, byte[]>();
        }

        var thumbnails = new Dictionary<int, byte[]>(ids.Length);
        // Uses its own context, which is disposed on return.
        await using var db = new AppDbContext();
        // Chunks keep each IN list bounded: 300 ids become queries of 128, 128 and 44, and
        // cancellation is checked before each one.
        foreach (var idBatch in ids.Chunk(ThumbnailReadBatchSize)) {
            cancellationToken.ThrowIfCancellationRequested();
            // Select only primitives. AlbumArt rows contain large blobs and must
            // not be materialized solely to build the per-item thumbnail map.
            var entries = await db.AlbumArts
                .AsNoTracking()
                .Where(albumArt => idBatch.Contains(albumArt.Id))
                .Select(albumArt => new { albumArt.Id, albumArt.Data })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            foreach (var entry in entries) {
                if (entry.Data is { Length: > 0 }) {
                    thumbnails[entry.Id] = entry.Data;
                }
            }
        }

        return thumbnails;
    }

    /// <summary>
    /// Exactly one field is set: Id for rows found in the database, Entity for rows added in this
    /// batch.
    /// </summary>
    private sealed record AlbumArtReference(int? Id, AlbumArt? Entity);
}
