/*
 * Records unordered keyframe id pairs as 64-bit keys. The smaller id goes in the high 32 bits and
 * the larger in the low 32 bits, so (a,b) and (b,a) produce the same key.
 */
using System.Collections.Generic;


namespace DetourCore.Types
{
    /// <summary>登録済みキーフレームペアのID組を保存するストレージ</summary>
    public class RegPairCollider
    {
        private HashSet<long> storage = new HashSet<long>();
        public void Add(RegPair rp)
        {
            int id1 = rp.compared.id, id2 = rp.template.id;
            // Example: ids 7 and 3 give (3 << 32) | 7. The uint cast stops a negative id from
            // sign-extending over the high half.
            if (id1 < id2) storage.Add(((long)id1 << 32) | (uint)id2);
            else storage.Add(((long)id2 << 32) | (uint)id1);
        }
        public bool Exist(int id1, int id2)
        {
            if (id1 < id2) return storage.Contains(((long)id1 << 32) | (uint)id2);
            else return storage.Contains(((long)id2 << 32) | (uint)id1);
        }

        /// <summary>
        /// Clearing swaps in a fresh set instead of emptying the old one.
        /// </summary>
        public void Clear() => storage = new HashSet<long>();
    }
}
