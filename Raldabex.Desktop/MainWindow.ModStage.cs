/*
 * Keeps a local catalog of mod drafts on this PC and publishes them to the members API. Each draft
 * is either a ModsFire link or an archive copied into ModStageDirectory. An archive arrives in one
 * of two ways: picked from disk, or streamed in base64 segments through StageBegin,
 * StageChunkAsync and StageFinish, which share per-upload state in pendingModFiles.
 * StagePublishAsync then checks the admin gate, sends the archive in multipart segments, publishes
 * it and sends its preview. Each step that succeeds is saved to the catalog, so a failed run
 * resumes where it stopped. Server replies are converted to JsonElement and read through
 * Successful, Failure and Payload.
 */
using System.Text.Json;

namespace Raldabex.Desktop;

internal sealed partial class MainWindow : Form
{
    /// <summary>
    /// Missing strings count as length 0, so a null title fails the 3 to 120 rule and a null
    /// description passes. Kind and category must be known values, and a category starting with
    /// "server_" is allowed only for car_pack or track.
    /// </summary>
    private static bool ValidModMeta(LocalModDraft x) =>
        (x.title?.Length ?? 0) is >= 3 and <= 120 && (x.description?.Length ?? 0) <= 1600 && (x.author?.Length ?? 0) is > 0 and <= 120 &&
        (x.version?.Length ?? 0) is > 0 and <= 40 && (x.license?.Length ?? 0) is > 0 and <= 120 && ModKinds.Contains(x.kind) &&
        ModSections.Contains(x.category) && (!x.category.StartsWith("server_", StringComparison.Ordinal) || x.kind is "car_pack" or "track");
    private List<LocalModDraft> ReadStageCatalog()
    {
        try
        {
            // A missing catalog reads as empty. An oversized or unreadable one throws an IOException,
            // so callers that add a row and save never replace it with that single row.
            if (!File.Exists(ModStageCatalog))
                return [];
            if (new FileInfo(ModStageCatalog).Length > 1_000_000) throw new IOException("Catalogue des mods trop volumineux.");
            // Rows with a non-GUID id, invalid metadata or an unknown source are dropped silently,
            // and at most 1,000 are kept. The next save therefore rewrites the file without those
            // rows.
            return [.. (JsonSerializer.Deserialize<List<LocalModDraft>>(File.ReadAllText(ModStageCatalog)) ?? [])
                .Where(x => Guid.TryParse(x.id, out _) && ValidModMeta(x) && x.source is "file" or "modsfire")
                .Take(1_000)];
        }
        catch (JsonException ex) { throw new IOException("Catalogue des mods illisible.", ex); }
    }
    /// <summary>
    /// Writes to a .tmp file and then moves it over the catalog. An interrupted write leaves the
    /// previous catalog whole instead of a truncated JSON file.
    /// </summary>
    private void SaveStageCatalog(List<LocalModDraft> rows)
    {
        Directory.CreateDirectory(ModStageDirectory);
        var temporary = ModStageCatalog + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(rows));
        File.Move(temporary, ModStageCatalog, overwrite: true);
    }
    /// <summary>
    /// The stored name is the draft id plus the lowercased original extension, for example
    /// "3f2a….zip" for "Pack.ZIP". The user's file name never becomes a path on disk.
    /// </summary>
    private static string StageFileName(LocalModDraft item) => item.id + Path.GetExtension(item.filename).ToLowerInvariant();
    private string StagePath(LocalModDraft item) => Path.Combine(ModStageDirectory, StageFileName(item));
    private string StagePreviewPath(LocalModDraft item) => Path.Combine(ModStageDirectory, "previews", item.id + "." + item.previewExt);
    /// <summary>
    /// The URL is built only for the three known formats when the file exists. The ?v= value is the
    /// file's last write time in ticks, so a replaced preview gets a new URL.
    /// </summary>
    private string? StagePreviewUrl(LocalModDraft item) =>
        item.previewExt is "png" or "jpg" or "webp" && File.Exists(StagePreviewPath(item))
            ? "https://raldabex-media.local/mods-to-publish/previews/" + item.id + "." + item.previewExt + "?v=" +
              File.GetLastWriteTimeUtc(StagePreviewPath(item)).Ticks
            : null;
    /// <summary>
    /// Projects each catalog row onto the fields the page shows and adds a preview URL. A catalog
    /// read error is not caught here and reaches the caller.
    /// </summary>
    private object StageList() => new
    {
        ok = true,
        items = ReadStageCatalog().Select(x => new
        {
            id = x.id, title = x.title, kind = x.kind, author = x.author, version = x.version, category = x.category,
            source = x.source, filename = x.filename, size = x.size, status = x.status, url = x.url,
            previewPublished = x.previewPublished, previewUrl = StagePreviewUrl(x)
        }).ToList()
    };
    /// <summary>
    /// Picks the extension from the file's leading signature bytes rather than from its name, and
    /// returns null for anything else. Publishing compares this result with the recorded
    /// previewExt.
    /// </summary>
    private static string? DetectPreviewExt(byte[] bytes) =>
        bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) ? "png" :
        bytes.Length >= 3 && bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255 ? "jpg" :
        bytes.Length >= 12 && System.Text.Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" &&
            System.Text.Encoding.ASCII.GetString(bytes, 8, 4) == "WEBP" ? "webp" : null;
    private object StageLink(JsonElement req)
    {
        var item = NewStage(req, "modsfire", "", 0);
        if (!ValidModMeta(item)) return new { ok = false, error = "Renseigne le nom, l'auteur, la version et les droits de distribution." };
        if (!ValidModLink(item.url)) return new { ok = false, error = "Un lien HTTPS ModsFire valide est nécessaire." };
        // Reads, appends and saves in one step. Because ReadStageCatalog throws on an unreadable
        // catalog, a failure here reports an error instead of replacing the catalog with one row.
        try { var rows = ReadStageCatalog(); rows.Add(item); SaveStageCatalog(rows); return new { ok = true, item }; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new { ok = false, error = "Impossible d'enregistrer le lien sur ce PC." }; }
    }
    private async Task<object> StagePickFileAsync(JsonElement req)
    {
        using var dialog = new OpenFileDialog { Title = "Ajouter une archive KC", Filter = "Archives (*.zip;*.7z;*.rar)|*.zip;*.7z;*.rar", Multiselect = false, CheckFileExists = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return new { ok = false, error = "Sélection annulée." };
        var name = SafeModName(Path.GetFileName(dialog.FileName));
        var info = new FileInfo(dialog.FileName);
        // Checks both the name and the real size on disk: an empty file or one over ModMaxBytes is
        // refused before anything is copied.
        if (!IsModArchive(name) || info.Length < 1 || info.Length > ModMaxBytes) return new { ok = false, error = "Archive ZIP, 7Z ou RAR (maximum 2 Go) requise." };
        var item = NewStage(req, "file", name, info.Length);
        if (!ValidModMeta(item)) return new { ok = false, error = "Indique un nom, un auteur, une version et les droits de distribution." };
        try
        {
            Directory.CreateDirectory(ModStageDirectory);
            // The output is opened with FileMode.CreateNew, so an existing file with the same
            // stage name makes the copy fail rather than be overwritten.
            using (var input = new FileStream(dialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true))
            using (var output = new FileStream(StagePath(item), FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true))
                await input.CopyToAsync(output);
            var rows = ReadStageCatalog(); rows.Add(item); SaveStageCatalog(rows);
            return new { ok = true, item };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Removes any partial copy so no orphan archive stays in the stage directory without a
            // catalog row.
            try { File.Delete(StagePath(item)); } catch (IOException) { }
            return new { ok = false, error = "Impossible de copier l'archive dans la banque locale." };
        }
    }
    /// <summary>
    /// First step of a segmented upload. The declared size is fixed here, and StageChunkAsync and
    /// StageFinish check every segment against it. A missing, non-numeric or non-integer size
    /// becomes 0 and is refused.
    /// </summary>
    private object StageBegin(JsonElement req)
    {
        var name = SafeModName(ModField(req, "filename", 150));
        var size = req.TryGetProperty("size", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var parsed) ? parsed : 0;
        if (!IsModArchive(name) || size < 1 || size > ModMaxBytes) return new { ok = false, error = "Archive ZIP, 7Z ou RAR (2 Go max) requise." };
        var item = NewStage(req, "file", name, size);
        if (!ValidModMeta(item)) return new { ok = false, error = "Métadonnées du mod incomplètes." };
        try
        {
            Directory.CreateDirectory(ModStageDirectory);
            var temp = Path.Combine(ModStageDirectory, item.id + ".partial");
            // Creates the empty .partial file at once, so the chunk step can open it with
            // FileMode.Open. CreateNew also fails if a file with that name already exists.
            new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None).Dispose();
            pendingModFiles.Add(item.id, new PendingModFile { mod = item, written = 0, tempPath = temp });
            return new { ok = true, uploadId = item.id };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new { ok = false, error = "Impossible de préparer l'archive locale." }; }
    }
    /// <summary>
    /// Segments must arrive in order: the offset has to equal the bytes written so far. For
    /// example, after a 1,000-byte segment at offset 0, only offset 1000 is accepted, so a repeated
    /// or skipped segment is refused and the earlier data stays as it was.
    /// </summary>
    private async Task<object> StageChunkAsync(JsonElement req)
    {
        var id = ModField(req, "uploadId", 36);
        if (!pendingModFiles.TryGetValue(id, out var pending)) return new { ok = false, error = "Dépôt interrompu. Recommence." };
        var offset = req.TryGetProperty("offset", out var o) && o.TryGetInt64(out var parsed) ? parsed : -1;
        var encoded = ModField(req, "encoded", 1_400_000);
        if (offset != pending.written || encoded.Length is < 1 or > 1_400_000) return new { ok = false, error = "Segment d'archive invalide." };
        try
        {
            // Up to 1,400,000 base64 characters decode to at most 1,050,000 bytes.
            // ModBridgeChunkMax and the remaining declared size then cap the segment, so the file
            // never grows past mod.size.
            var bytes = Convert.FromBase64String(encoded);
            if (bytes.Length < 1 || bytes.Length > ModBridgeChunkMax || pending.written + bytes.Length > pending.mod.size)
                return new { ok = false, error = "Taille de l'archive invalide." };
            using (var output = new FileStream(pending.tempPath, FileMode.Open, FileAccess.Write, FileShare.None, 128 * 1024, true))
            {
                output.Seek(offset, SeekOrigin.Begin);
                await output.WriteAsync(bytes);
            }
            // The counter moves only after the write succeeds. After a failed write, the same
            // offset can be sent again.
            pending.written += bytes.Length;
            return new { ok = true, written = pending.written };
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException) { return new { ok = false, error = "Impossible de sauvegarder ce segment." }; }
    }
    /// <summary>
    /// Finishes only when every declared byte is written. If the move or the catalog save fails,
    /// the pending entry stays, so the call can be tried again.
    /// </summary>
    private object StageFinish(JsonElement req)
    {
        var id = ModField(req, "uploadId", 36);
        if (!pendingModFiles.TryGetValue(id, out var pending) || pending.written != pending.mod.size)
            return new { ok = false, error = "Archive incomplète ; reprise nécessaire." };
        try
        {
            File.Move(pending.tempPath, StagePath(pending.mod));
            var rows = ReadStageCatalog(); rows.Add(pending.mod); SaveStageCatalog(rows);
            pendingModFiles.Remove(id);
            return new { ok = true, item = pending.mod };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new { ok = false, error = "Impossible de finaliser l'archive." }; }
    }
    /// <summary>
    /// Serializes any result and parses it back, so replies of any shape can be read the same way.
    /// Clone keeps the element valid after the document is disposed.
    /// </summary>
    private static JsonElement AsJson(object? raw) { using var d = JsonDocument.Parse(JsonSerializer.Serialize(raw)); return d.RootElement.Clone(); }
    private static bool Successful(JsonElement json) => json.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
    private static string Failure(JsonElement json) => json.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()! : "Service KC indisponible";
    /// <summary>
    /// Returns a default JsonElement when "data" is missing. TryGetProperty on that value throws,
    /// so callers read the payload only after Successful is true.
    /// </summary>
    private static JsonElement Payload(JsonElement json) => json.TryGetProperty("data", out var data) ? data : default;
    /// <summary>
    /// A draft with no preview counts as success. Otherwise the file must exist, stay within
    /// ModPreviewMaxBytes and still match the recorded format before it is sent in base64 for the
    /// remote draft.
    /// </summary>
    private async Task<JsonElement> SendStagePreviewAsync(LocalModDraft item)
    {
        if (item.previewExt.Length == 0) return AsJson(new { ok = true });
        if (!Guid.TryParse(item.remoteDraftId, out _)) return AsJson(new { ok = false, error = "Identifiant du mod distant manquant." });
        var path = StagePreviewPath(item);
        if (!File.Exists(path) || new FileInfo(path).Length > ModPreviewMaxBytes) return AsJson(new { ok = false, error = "Aperçu local introuvable ou trop volumineux." });
        var bytes = await File.ReadAllBytesAsync(path);
        if (DetectPreviewExt(bytes) != item.previewExt) return AsJson(new { ok = false, error = "Format de l'aperçu invalide." });
        return AsJson(await OfficialModWriteAsync("/api/member/mods/admin/preview/" + item.remoteDraftId, "POST", null,
            Convert.ToBase64String(bytes)));
    }
    /// <summary>
    /// Checks in order: the local draft, then the member role, then the server's canPublish flag.
    /// Only after all three does anything go to the server.
    /// </summary>
    private async Task<object> StagePublishAsync(JsonElement req)
    {
        var id = ModField(req, "modId", 36);
        var rows = ReadStageCatalog();
        var item = rows.FirstOrDefault(x => x.id == id);
        if (item is null) return new { ok = false, error = "Brouillon absent du PC." };
        // A draft is fully done only when it is published and its preview is either published or
        // absent. A published draft with a pending preview continues below and only resends the
        // preview.
        if (item.status == "published" && (item.previewPublished || item.previewExt.Length == 0))
            return new { ok = false, error = "Contenu déjà publié." };
        if (!roleVerified) return new { ok = false, error = "Connecte ton compte Discord KC pour publier." };
        var status = AsJson(await OfficialGetAsync("/api/member/mods/admin/status"));
        if (!Successful(status)) return new { ok = false, error = "Publication en attente : " + Failure(status) + ". Le mod reste sauvegardé sur ton PC." };
        var gate = Payload(status);
        if (!gate.TryGetProperty("canPublish", out var allowed) || allowed.ValueKind != JsonValueKind.True) return new { ok = false, error = "Ton rôle Admin KC n'est pas confirmé par le serveur Discord." };
        // The content is already online, so only the preview is retried and marked.
        if (item.status == "published")
        {
            var previewFirst = await SendStagePreviewAsync(item);
            if (!Successful(previewFirst)) return new { ok = false, error = "Contenu publié, aperçu en attente : " + Failure(previewFirst) };
            item.previewPublished = true;
            SaveStageCatalog(rows);
            return new { ok = true, message = "Aperçu publié pour les membres KC." };
        }
        JsonElement published;
        if (item.source == "modsfire")
        {
            published = AsJson(await OfficialModWriteAsync("/api/member/mods/admin/link", "POST", new
            {
                title = item.title, kind = item.kind, category = item.category, description = item.description, author = item.author,
                version = item.version, license = item.license, url = item.url
            }, null));
            // The remote id is kept only if the reply carries a valid GUID. Without it, the
            // preview step after publishing reports a missing identifier.
            if (Successful(published) && Payload(published).TryGetProperty("id", out var draftId) && Guid.TryParse(draftId.GetString(), out var parsedId))
                item.remoteDraftId = parsedId.ToString("D");
        }
        else
        {
            var path = StagePath(item);
            if (!File.Exists(path) || new FileInfo(path).Length != item.size) return new { ok = false, error = "Archive locale introuvable ou modifiée." };
            // An existing remoteDraftId means an earlier run already completed the upload, so a
            // retry skips straight to the preview and publish steps.
            if (item.remoteDraftId.Length == 0)
            {
                var init = AsJson(await OfficialModWriteAsync("/api/member/mods/admin/upload/init", "POST", new
                {
                    title = item.title, kind = item.kind, category = item.category, description = item.description, author = item.author,
                    version = item.version, license = item.license, filename = item.filename, size = item.size
                }, null));
                if (!Successful(init)) return new { ok = false, error = "Envoi impossible : " + Failure(init) };
                var initData = Payload(init);
                if (!initData.TryGetProperty("id", out var initId) || !Guid.TryParse(initId.GetString(), out var draftId)) return new { ok = false, error = "Réponse du serveur invalide." };
                var uploadId = draftId.ToString("D");
                var parts = new List<object>();
                // The archive is sent in parts of ModPreviewMaxBytes bytes, numbered from 1. The
                // last part holds whatever is left.
                var buffer = new byte[ModPreviewMaxBytes];
                using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true))
                {
                    for (var part = 1; ; part++)
                    {
                        var read = 0;
                        // FileStream.ReadAsync peut rendre moins que demandé pour des fichiers non mis en cache.
                        while (read < ModPreviewMaxBytes)
                        {
                            var count = await input.ReadAsync(buffer.AsMemory(read, ModPreviewMaxBytes - read));
                            if (count == 0) break;
                            read += count;
                        }
                        // An empty read means the end of the file, and that ends the part loop. A
                        // zero-length part is never sent.
                        if (read == 0) break;
                        var encodedPart = Convert.ToBase64String(buffer, 0, read);
                        var uploaded = AsJson(await OfficialModWriteAsync("/api/member/mods/admin/upload/" + uploadId + "/part/" + part, "PUT", null, encodedPart));
                        if (!Successful(uploaded)) return new { ok = false, error = "Transfert interrompu au segment " + part + " : " + Failure(uploaded) };
                        var data = Payload(uploaded);
                        if (!data.TryGetProperty("etag", out var etag) || etag.ValueKind != JsonValueKind.String) return new { ok = false, error = "Réponse R2 invalide." };
                        // Each part's etag is collected in order for the complete call, which
                        // needs every part number with its etag.
                        parts.Add(new { partNumber = part, etag = etag.GetString()! });
                        // The progress is the share of the file read so far, for example position
                        // 100 of size 200 gives 50 percent.
                        SendPremiumEvent("mods-stage-progress", new { id = item.id, percent = (int)(100.0 * input.Position / item.size) });
                    }
                }
                var complete = AsJson(await OfficialModWriteAsync("/api/member/mods/admin/upload/" + uploadId + "/complete", "POST", new { parts }, null));
                if (!Successful(complete)) return new { ok = false, error = "Finalisation R2 : " + Failure(complete) };
                item.remoteDraftId = uploadId;
                // Saved before the preview and publish steps, so a later failure does not force
                // the archive to be uploaded again.
                SaveStageCatalog(rows);
            }
            // For archives the preview goes up before publishing, because the remote draft id
            // already exists at this point.
            if (item.previewExt.Length > 0 && !item.previewPublished)
            {
                var previewEarly = await SendStagePreviewAsync(item);
                if (!Successful(previewEarly)) return new { ok = false, error = "Archive prête ; aperçu en attente : " + Failure(previewEarly) };
                item.previewPublished = true;
                SaveStageCatalog(rows);
            }
            published = AsJson(await OfficialModWriteAsync("/api/member/mods/admin/publish", "POST", new { draftId = item.remoteDraftId, confirmation = "PUBLIER KC" }, null));
        }
        if (!Successful(published)) return new { ok = false, error = "Publication en attente : " + Failure(published) };
        // The draft is marked published and saved before any ModsFire preview is sent. A preview
        // failure afterwards leaves a published draft that the early branch can finish later.
        item.status = "published";
        SaveStageCatalog(rows);
        if (item.source == "modsfire" && item.previewExt.Length > 0 && !item.previewPublished)
        {
            var modsFirePreview = await SendStagePreviewAsync(item);
            if (!Successful(modsFirePreview)) return new { ok = false, error = "Mod publié, aperçu en attente : " + Failure(modsFirePreview) + ". Réessaie depuis Mes contenus." };
            item.previewPublished = true;
            SaveStageCatalog(rows);
        }
        return new { ok = true, message = "Contenu et aperçu publiés dans la banque KC." };
    }
    /// <summary>
    /// Returns an empty string for an unknown kind or any missing or rejected parameter. Values are
    /// URL-escaped, so characters such as "&amp;" cannot add query fields.
    /// </summary>
    private static string OfficialQuery(JsonElement message, string kind)
    {
        if (kind == "leaderboard")
        {
            var track = OfficialParameter(message, "track", 200);
            var car = OfficialParameter(message, "car", 200);
            return track.Length == 0 || car.Length == 0 ? "" :
                "/api/member/leaderboard?track=" + Uri.EscapeDataString(track) + "&car=" + Uri.EscapeDataString(car);
        }
        if (kind == "telemetry")
        {
            var resultId = OfficialParameter(message, "resultId", 128);
            return resultId.Length == 0 ? "" :
                "/api/member/telemetry?id=" + Uri.EscapeDataString(resultId);
        }
        return "";
    }
    private static string OfficialParameter(JsonElement root, string key, int limit)
    {
        if (!root.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String) return "";
        var text = value.GetString() ?? "";
        // A value that is too long or contains control characters is replaced by an empty string,
        // not cut short. The caller then builds no query.
        return text.Length > limit || text.Any(char.IsControl) ? "" : text;
    }
    /// <summary>
    /// The declared Content-Length is checked first, and the bytes are counted again while reading,
    /// because that header can be missing. Both size limits are raised as JsonException.
    /// </summary>
    private static async Task<JsonElement> ReadOfficialJsonAsync(HttpResponseMessage response, int maxBytes)
    {
        if (response.Content.Headers.ContentLength is { } expected && expected > maxBytes)
            throw new JsonException("Réponse trop volumineuse");
        using var stream = await response.Content.ReadAsStreamAsync();
        using var memory = new MemoryStream();
        var block = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(block)) > 0)
        {
            if (memory.Length + read > maxBytes) throw new JsonException("Réponse trop volumineuse");
            memory.Write(block, 0, read);
        }
        memory.Position = 0;
        using var json = await JsonDocument.ParseAsync(memory);
        return json.RootElement.Clone();
    }
    /// <summary>
    /// Uses the server's error text only when it is a non-empty string of at most 250 characters
    /// with no control characters. Otherwise the fallback is shown.
    /// </summary>
    private static string OfficialError(JsonElement data, string fallback) =>
        data.ValueKind == JsonValueKind.Object && data.TryGetProperty("error", out var value) && value.ValueKind == JsonValueKind.String
        && value.GetString() is { Length: > 0 and <= 250 } text && !text.Any(char.IsControl) ? text : fallback;
}
