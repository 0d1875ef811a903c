/*
 * Rebuilds one application file in a staging directory from zstd deltas that use the current file
 * as a dictionary, following a JSON manifest named patch.delta. TryStaging reads the manifest and
 * picks a chain of steps in one of three forms: a hash graph under "deltas", per-base alternatives
 * under "branches", or a single step or "steps" list. It then applies each step with Restore,
 * feeding each output into the next step. Every step checks the input SHA-256 before it runs and
 * the output size and SHA-256 after, and the result must also match any final target hash and
 * size. SafeTarget keeps every path inside its root directory.
 */
#nullable disable
namespace SurfUpdater;
internal static class DeltaPatch
{
    [System.Runtime.InteropServices.DllImport("libzstd.dll", EntryPoint = "ZSTD_createDCtx", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern nint ZSTD_createDCtx();
    [System.Runtime.InteropServices.DllImport("libzstd.dll", EntryPoint = "ZSTD_freeDCtx", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern nuint ZSTD_freeDCtx(nint dctx);
    [System.Runtime.InteropServices.DllImport("libzstd.dll", EntryPoint = "ZSTD_decompress_usingDict", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern nuint ZSTD_decompress_usingDict(nint dctx, byte[] dst, nuint dstCapacity, byte[] src, nuint srcSize, byte[] dict, nuint dictSize);
    [System.Runtime.InteropServices.DllImport("libzstd.dll", EntryPoint = "ZSTD_isError", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern uint ZSTD_isError(nuint code);
    [System.Runtime.InteropServices.DllImport("libzstd.dll", EntryPoint = "ZSTD_getErrorName", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern nint ZSTD_getErrorName(nuint code);
    /// <summary>
    /// Returns true with an empty error when there is no manifest or the patch succeeds. Any
    /// exception becomes false, with its message in error. The output file is written only after
    /// every check has passed.
    /// </summary>
    public static bool TryStaging(string stageDir, string appDir, out string error)
    {
        error = "";
        string path = System.IO.Path.Combine(stageDir, "patch.delta");
        if (!System.IO.File.Exists(path)) return true;
        try {
            using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(path));
            var root = doc.RootElement;
            // Str returns "" for a missing key and for a non-string value, so later length checks
            // treat both the same way.
            string Str(string key) => root.TryGetProperty(key, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";
            string rel = Str("file");
            // In the single-step or "steps" form without a top-level "file", the file name comes
            // from the first parsed step. In the graph and branch forms rel stays as given, and an
            // empty value is rejected just below.
            if (rel.Length == 0 && !(root.TryGetProperty("deltas", out var rd) && rd.ValueKind == System.Text.Json.JsonValueKind.Array) && !(root.TryGetProperty("branches", out var rb) && rb.ValueKind == System.Text.Json.JsonValueKind.Array)) rel = ParseSteps(root)[0].File;
            // basePath is the installed file under appDir, and outPath is the same relative path
            // under stageDir, where the rebuilt bytes go.
            string basePath = SafeTarget(appDir, rel);
            string outPath = SafeTarget(stageDir, rel);
            if (rel.Length == 0 || !System.IO.File.Exists(basePath)) throw new System.IO.FileNotFoundException("差分基准文件不存在");
            byte[] baseData = System.IO.File.ReadAllBytes(basePath);
            // Lower-case hex, matching the lower-cased manifest hashes, so plain string equality
            // works in the comparisons below.
            string baseSha = Sha256(baseData);
            var steps = new System.Collections.Generic.List<Step>();
            string targetSha = Str("target_sha256").ToLowerInvariant();
            // A top-level target hash and size are optional; an empty hash or a size of 0 skips
            // the matching final check. The graph form requires both.
            long targetSize = root.TryGetProperty("target_size", out var ts) && ts.ValueKind == System.Text.Json.JsonValueKind.Number ? ts.GetInt64() : 0;
            if (root.TryGetProperty("deltas", out var deltas) && deltas.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                // The graph walk needs the final hash to know where to stop.
                if (targetSha.Length != 64 || targetSize <= 0) throw new System.IO.InvalidDataException("差分图缺少最终目标信息");
                steps = ResolveGraph(ParseStepArray(deltas, false), baseSha, targetSha);
            }
            else if (root.TryGetProperty("branches", out var branches) && branches.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                // Branches are tried in order, and the first whose base_sha256 equals the current
                // file's hash wins. A branch without steps yields an empty list, which leaves the
                // bytes unchanged.
                System.Text.Json.JsonElement? match = null;
                foreach (var b in branches.EnumerateArray())
                    if (GetString(b, "base_sha256").ToLowerInvariant() == baseSha) { match = b; break; }
                if (match is null) throw new System.IO.InvalidDataException("没有匹配当前文件的分支");
                steps = ParseStepArray(match.Value, true);
                targetSha = GetString(match.Value, "target_sha256").ToLowerInvariant();
                // A branch's target_size replaces the top-level value only when it is present as a
                // number.
                targetSize = match.Value.TryGetProperty("target_size", out var bts) && bts.ValueKind == System.Text.Json.JsonValueKind.Number ? bts.GetInt64() : targetSize;
            }
            else
            {
                steps = ParseSteps(root);
                baseSha = Sha256(baseData);
                if (baseSha != steps[0].BaseSha) throw new System.IO.InvalidDataException("基准文件版本不匹配");
            }
            // Every step must target the same relative file as rel, ignoring case, because the
            // whole chain rewrites one byte buffer.
            if (System.Linq.Enumerable.Any(steps, s => !s.File.Equals(rel, System.StringComparison.OrdinalIgnoreCase))) throw new System.IO.InvalidDataException("链式差分只能作用于同一个文件");
            var deltaPaths = new System.Collections.Generic.List<string>();
            // An optional top-level "delta" file is only added to the deletion list here. It is
            // applied only when a parsed step names it.
            string legacyDelta = Str("delta");
            if (legacyDelta.Length > 0)
            {
                string legacy = SafeTarget(stageDir, legacyDelta);
                if (System.IO.File.Exists(legacy)) deltaPaths.Add(legacy);
            }
            // Each step's output becomes the next step's dictionary. For steps A→B and B→C, the
            // bytes must hash to A, then to B after step 1, then to C after step 2.
            for (int i = 0; i < steps.Count; i++)
            {
                var step = steps[i];
                if (Sha256(baseData) != step.BaseSha) throw new System.IO.InvalidDataException($"第 {i + 1} 段基准哈希不匹配");
                string deltaPath = SafeTarget(stageDir, step.DeltaName);
                if (!System.IO.File.Exists(deltaPath)) throw new System.IO.FileNotFoundException($"第 {i + 1} 段 delta 不存在");
                deltaPaths.Add(deltaPath);
                byte[] deltaBytes = System.IO.File.ReadAllBytes(deltaPath);
                // The checked cast cannot overflow, because ParseStep caps TargetSize at 1 GiB.
                baseData = Restore(baseData, deltaBytes, checked((int)step.TargetSize));
                if (baseData.Length != step.TargetSize || Sha256(baseData) != step.TargetSha) throw new System.IO.InvalidDataException($"第 {i + 1} 段合并结果校验失败");
            }
            string patched = Sha256(baseData);
            if (targetSha.Length == 64 && patched != targetSha) throw new System.IO.InvalidDataException("最终文件哈希不匹配");
            if (targetSize > 0 && baseData.Length != targetSize) throw new System.IO.InvalidDataException("最终文件大小不匹配");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outPath) ?? stageDir);
            System.IO.File.WriteAllBytes(outPath, baseData);
            // Failures to delete delta files are ignored. The manifest is deleted last, so a run
            // that fails earlier leaves it in place for the next call.
            foreach (var held in deltaPaths) { try { System.IO.File.Delete(held); } catch { } }
            System.IO.File.Delete(path);
            return true;
        } catch (System.Exception ex) {
            error = ex.Message;
            return false;
        }
    }
    /// <summary>
    /// Uses the "steps" array when present, otherwise the root object itself as one step. Between 1
    /// and 512 steps are required, and any invalid step throws.
    /// </summary>
    private static System.Collections.Generic.List<Step> ParseSteps(System.Text.Json.JsonElement root)
    {
        var steps = new System.Collections.Generic.List<Step>();
        if (root.TryGetProperty("steps", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var item in arr.EnumerateArray()) steps.Add(ParseStep(item));
        else steps.Add(ParseStep(root));
        if (steps.Count == 0 || steps.Count > 512) throw new System.IO.InvalidDataException("差分步骤数量不正确");
        return steps;
    }
    /// <summary>
    /// Unlike ParseSteps, this also accepts a bare array. With allowEmpty, an object without
    /// "steps" yields an empty list. Only the 512-step upper bound is enforced.
    /// </summary>
    private static System.Collections.Generic.List<Step> ParseStepArray(System.Text.Json.JsonElement root, bool allowEmpty)
    {
        var steps = new System.Collections.Generic.List<Step>();
        if (root.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var item in root.EnumerateArray()) steps.Add(ParseStep(item));
        else if (root.TryGetProperty("steps", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var item in arr.EnumerateArray()) steps.Add(ParseStep(item));
        else if (!allowEmpty) steps.Add(ParseStep(root));
        if (steps.Count > 512) throw new System.IO.InvalidDataException("差分步骤数量不正确");
        return steps;
    }
    /// <summary>
    /// A step needs a file, a delta name, two 64-character hashes and a size from 1 byte to 1 GiB.
    /// The file is normalised to forward slashes with no leading slash.
    /// </summary>
    private static Step ParseStep(System.Text.Json.JsonElement root)
    {
        string file = GetString(root, "file");
        string deltaName = GetString(root, "delta");
        string baseSha = GetString(root, "base_sha256").ToLowerInvariant();
        string targetSha = GetString(root, "target_sha256").ToLowerInvariant();
        long targetSize = root.TryGetProperty("target_size", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Number ? s.GetInt64() : 0;
        if (file.Length == 0 || deltaName.Length == 0 || baseSha.Length != 64 || targetSha.Length != 64 || targetSize <= 0 || targetSize > 1024L * 1024L * 1024L)
            throw new System.IO.InvalidDataException("差分描述不完整");
        return new Step(file.Replace('\\', '/').TrimStart('/'), deltaName, baseSha, targetSha, targetSize);
    }
    private static string GetString(System.Text.Json.JsonElement root, string key) => root.TryGetProperty(key, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Follows, from startSha, the single edge whose base hash equals the current hash until it
    /// reaches finalSha. Edges A→B, B→C and X→Y with start A and final C give [A→B, B→C], and X→Y
    /// is ignored. If start already equals final, the result is empty. Duplicate bases, a revisited
    /// hash, 512 edges or a dead end throw.
    /// </summary>
    private static System.Collections.Generic.List<Step> ResolveGraph(System.Collections.Generic.List<Step> edges, string startSha, string finalSha)
    {
        var bySource = new System.Collections.Generic.Dictionary<string, Step>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var edge in edges)
            if (!bySource.TryAdd(edge.BaseSha, edge)) throw new System.IO.InvalidDataException("差分图存在重复起点");
        var path = new System.Collections.Generic.List<Step>();
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        string current = startSha;
        while (!current.Equals(finalSha, System.StringComparison.OrdinalIgnoreCase)) {
            if (!seen.Add(current) || path.Count >= 512) throw new System.IO.InvalidDataException("差分图存在循环或路径过长");
            if (!bySource.TryGetValue(current, out var next)) throw new System.IO.InvalidDataException("差分图没有当前版本的续接路径");
            path.Add(next);
            current = next.TargetSha;
        }
        return path;
    }
    /// <summary>
    /// Decompresses into a buffer of exactly targetSize, with dict as the zstd dictionary. A zstd
    /// error is reported by its error name, and any other decoded length is rejected. The native
    /// context is freed in finally on every path.
    /// </summary>
    private static byte[] Restore(byte[] dict, byte[] delta, int targetSize)
    {
        byte[] output = new byte[targetSize];
        nint dctx = ZSTD_createDCtx();
        if (dctx == System.IntPtr.Zero) throw new System.InvalidOperationException("zstd 初始化失败");
        try {
            nuint result = ZSTD_decompress_usingDict(dctx, output, (nuint)output.Length, delta, (nuint)delta.Length, dict, (nuint)dict.Length);
            if (ZSTD_isError(result) != 0) {
                string msg = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ZSTD_getErrorName(result)) ?? "unknown";
                throw new System.IO.InvalidDataException($"zstd 合并失败：{msg}");
            }
            if ((long)result != targetSize) throw new System.IO.InvalidDataException("合并后大小不对");
            return output;
        } finally {
            ZSTD_freeDCtx(dctx);
        }
    }
    /// <summary>
    /// Hex digest in lower case, so it compares equal to the lower-cased manifest hashes.
    /// </summary>
    private static string Sha256(byte[] bytes) => System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// Resolves rel under root and requires the full result to start with root plus a separator, so
    /// "../x" or an absolute path elsewhere throws. The added separator stops a root "C:\app" from
    /// matching "C:\app2\x".
    /// </summary>
    private static string SafeTarget(string root, string rel)
    {
        string rootFull = System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
        string targetFull = System.IO.Path.GetFullPath(System.IO.Path.Combine(rootFull, rel));
        if (!targetFull.StartsWith(rootFull, System.StringComparison.OrdinalIgnoreCase)) throw new System.IO.InvalidDataException("差分路径越界");
        return targetFull;
    }
    /// <summary>
    /// One delta: apply DeltaName to bytes hashing to BaseSha to get TargetSize bytes hashing to
    /// TargetSha.
    /// </summary>
    private sealed record Step(string File, string DeltaName, string BaseSha, string TargetSha, long TargetSize);
}
