using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LuaMechanic;

/// Wire "LM1". Fields are '|'-separated: magic|id|n|of|BODY, where BODY is the
/// rest of the packet as RAW BYTES (never decoded on the way through), so image bytes that happen
/// to contain '|' can't cut the header short. (id,of) is the reassembly key.
internal sealed class Parts
{
    private readonly Dictionary<string, (int Of, Dictionary<int, byte[]> Got, DateTime At)> _open = new();
    private readonly Dictionary<string, DateTime> _done = new();

    public static (string Id, int N, int Of, byte[] Body)? Parse(byte[] rec)
    {
        var pipes = new List<int>();
        // Byte 0 is skipped and only the first 64 bytes are searched, so a fourth '|' past that
        // rejects the record.
        for (int i = 1; i < rec.Length && i < 64 && pipes.Count < 4; i++)
            if (rec[i] == '|') pipes.Add(i);
        if (pipes.Count < 4) return null;
        var h = Encoding.ASCII.GetString(rec, 1, pipes[3] - 1).Split('|');
        if (h.Length != 4 || h[0] != "LM1" || !int.TryParse(h[2], out var n)
            || !int.TryParse(h[3], out var of) || n < 1 || of < 1 || n > of || of > 20)
            return null;
        return (h[1], n, of, rec.Skip(pipes[3] + 1).ToArray());
    }

    public int Have(string id) { lock (_open) { return _open.TryGetValue(id, out var e) ? e.Got.Count : 0; } }

    /// Take one part; returns the assembled payload when it completes the set, else null.
    public byte[]? Add(string id, int n, int of, byte[] body)
    {
        lock (_open)
        {
            foreach (var k in _open.Where(kv => DateTime.UtcNow - kv.Value.At > TimeSpan.FromMinutes(1)).Select(kv => kv.Key).ToList())
            {
                Log.Write($"link: report {k} came in incomplete; it will be read from the saved data after /reload");
                _open.Remove(k);
            }
            // Recently completed ids are remembered so late duplicates are dropped.
            if (_done.ContainsKey(id)) return null;
            // A part announcing a different count restarts the set, dropping parts already held.
            if (!_open.TryGetValue(id, out var e) || e.Of != of) { e = (of, new(), DateTime.UtcNow); _open[id] = e; }
            e.Got[n] = body;
            // Since 1 ≤ n ≤ of, holding of distinct parts means every part 1..of is present for
            // the join.
            if (e.Got.Count < of) return null;
            _open.Remove(id);
            _done[id] = DateTime.UtcNow;
            // Past 500 entries the oldest 250 are forgotten.
            if (_done.Count > 500)
                foreach (var k in _done.OrderBy(kv => kv.Value).Take(250).Select(kv => kv.Key).ToList()) _done.Remove(k);
            return Enumerable.Range(1, of).SelectMany(i => e.Got[i]).ToArray();
        }
    }
}
