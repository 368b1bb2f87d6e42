/*
 * Stores registration pairs in a dictionary keyed by an order-independent hash of the two keyframe
 * ids. Collisions are handled by probing up to 10 consecutive integer keys. Add rejects a pair
 * that Get already finds, takes the first free slot and draws a GUI line named after this
 * container's id. Remove frees the slot and removes that line, and Clear removes every line
 * matching this container's name pattern.
 */
using CycleGUI;
using CycleGUI.API;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;


namespace DetourCore.Types
{
    /// <summary>キーフレームペアの記録ストレージ、追加時にGUI用の接続線をPutする。</summary>
    public class RegPairContainer
    {
        private static int nextId = 0;
        /// <summary>
        /// Each container takes the next number from the static counter. Its line names therefore
        /// differ from other containers', so Clear's pattern removes only this container's lines.
        /// </summary>
        private int id = nextId++;
        public ConcurrentDictionary<int, RegPair> storage = new();

        public void Clear()
        {
            API.WorkspaceProp.RemoveNamePattern($"conn_{id}:*");
            storage.Clear();
        }

        public RegPair[] Dump() => storage.Values.ToArray();

        /// <summary>
        /// 無向ペアのハッシュ
        /// </summary>
        public int hash(int id1, int id2)
        {
            // Swapping so that id1 is the smaller makes hash(5, 2) equal hash(2, 5).
            if (id1 > id2)
            {
                var s = id2; id2 = id1; id1 = s;
            }
            // By C# precedence this is (1103515245*id1 + 12345) ^ (35517991*id2 + 54321). Integer
            // overflow wraps.
            return 1103515245 * id1 + 12345 ^ 35517991 * id2 + 54321;
        }
        public bool equal(int id1, int id2, RegPair obj)
        {
            return obj.template.id == id1 && obj.compared.id == id2 ||
                obj.compared.id == id1 && obj.template.id == id2;
        }

        /// <summary>
        /// キーフレームペアを追加する、既に存在する場合は警告のみ
        /// </summary>
        public void Add(RegPair pair)
        {
            if (Get(pair.compared.id, pair.template.id) != null)
            {
                Debug.D.Log("* Warning: Already exist link");
                return;
            }
            var h = hash(pair.compared.id, pair.template.id);
            // Probes slots h through h+9 and places the pair in the first key not already taken.
            for (int i = 0; i < 10; i++)
            {
                if (storage.TryAdd(h + i, pair))
                {
                    // The line connects the two keyframes' props by their prefix-plus-id names.
                    // Unstable pairs are drawn dashed.
                    pair.ui_add = Workspace.AddProp(new API.PutStraightLine()
                    {
                        name = $"conn_{id}:{pair.compared.prefix}{pair.compared.id}-{pair.template.prefix}{pair.template.id}",
                        propStart = $"{pair.compared.prefix}{pair.compared.id}",
                        propEnd = $"{pair.template.prefix}{pair.template.id}",
                        width = 1,
                        dashDensity = pair.stable ? 0 : 5,
                        color = System.Drawing.Color.BlanchedAlmond,
                        arrowType = Painter.ArrowType.None
                    });
                    return;
                }
            }
            // Reached only when all 10 probed slots are occupied. The message marks each slot with
            // * if taken and _ if free.
            throw new Exception("RegPair storage full? h=" + h + ", tf=" + string.Join(",", Enumerable.Range(0, 10).Select(p => storage.ContainsKey(h + p) ? "*" : "_")));
        }

        /// <summary>
        /// キーフレームペアを取得する
        /// </summary>
        /// <returns>もし存在しない場合はnull</returns>
        public RegPair Get(int id1, int id2)
        {
            var h = hash(id1, id2);
            RegPair t = null;
            for (int i = 0; i < 10; i++)
            {
                // TryGetValue sets t to null when the key is absent.
                storage.TryGetValue(h + i, out t);
                // An empty slot may be one a removed pair left, so the search goes on past it.
                if (t == null)
                    continue;
                if (equal(id1, id2, t))
                    return t;
            }
            return null;
        }

        /// <summary>比較ペアを消す。</summary>
        public RegPair Remove(int id1, int id2)
        {
            var h = hash(id1, id2);
            RegPair t = null;
            for (int i = 0; i < 10; i++)
            {
                // Same probing as Get; the search goes on past an empty slot.
                if (!storage.TryGetValue(h + i, out t))
                    continue;
                if (equal(id1, id2, t))
                {
                    // The pair's GUI line is removed together with its slot.
                    storage.TryRemove(h + i, out t);
                    t.ui_add.Remove();
                    return t;
                }
            }
            return null;
        }
    }
}
