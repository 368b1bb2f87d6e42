/*
 * Builds a GPU spatial hash over a buffer of indexed items and answers nearest-candidate or
 * aggregation queries for Vector3 points. GenDict tries to insert each item into the eight cells
 * at +0/+1 offsets of its own cell in dict1. When stages > 1, it also inserts each occupied dict1
 * slot into the coarser dict2, and then dict3, all by open addressing with the TParams probe
 * constants. A query looks up its cell in dict1. Misses are compacted with an inclusive scan and
 * retried at coarser levels, and hits there are walked back down to a dict1 slot through the
 * closest member cell. hitSlot then becomes an item index (NN) or feeds a per-query fold
 * (Traverse); GenDict must run before any query because it sets the indexed vectors.
 */
#pragma warning disable CS8777 // Parameter must have a non-null value when exiting.
#pragma warning disable CS0162 // 检测到无法访问的代码
using ILGPU;
using ILGPU.Algorithms;
using ILGPU.Runtime;
using ILGPU.Runtime.Cuda;
using System.Numerics;
using System.Runtime.CompilerServices;
using CycleGUI;
using DetourCore;
using Index1D = ILGPU.Index1D;
using static DetourCore.LessMath;

namespace DetourDance.GPULib;

/// <summary>
/// 空间哈希，全局近邻查询的必要部件。
/// </summary>
public class GPUSpatialIndex3D<TParams, TIndexed>
    where TParams : unmanaged, GPUSpatialIndex3DParams
    where TIndexed : unmanaged
{
    /// <summary>
    /// Static fields of a generic class exist once per closed type, so this cache maps a name to
    /// one instance for each TParams/TIndexed combination.
    /// </summary>
    private static Dictionary<string, GPUSpatialIndex3D<TParams, TIndexed>> cache = new(); 
    /// <summary>
    /// Repeated calls with the same name return the same instance, so callers sharing a name also
    /// share its buffers, stream and built dictionary.
    /// </summary>
    public static GPUSpatialIndex3D<TParams, TIndexed> Get(string name){
        if (cache.TryGetValue(name, out var res))
        { 
            return res;
        }

        return cache[name] = new GPUSpatialIndex3D<TParams, TIndexed>(name);
    }
    public AcceleratorStream Stream => stream;
    /// <summary>
    /// Every size comes from default(TParams), so TParams acts as a compile-time table of
    /// capacities and constants; buffers for stages 2 and 3 are allocated only when stages asks for
    /// them.
    /// </summary>
    private GPUSpatialIndex3D(string name = ""){
        stream = GPU.GetStream(name);
        scan = ILGPU.Algorithms.ScanExtensions.CreateScan<int, Stride1D.Dense, Stride1D.Dense, ILGPU.Algorithms.ScanReduceOperations.AddInt32>(
            GPU.ilacc,
            ScanKind.Inclusive);
        // Create temporary storage
        tempBuffer = GPU.ilacc.Allocate1D<int>(GPU.ilacc.ComputeScanTempStorageSize<int>(default(TParams).querySz));
        
        // Holds the compacted list of occupied slot indices from one level that GenDict feeds into
        // the next level's insertion.
        tmpIdxBuffer = GPU.ilacc.Allocate1D<int>(default(TParams).dictSz); 
        
        // Each slot owns a run of stride entries, so slot s keeps its members at s*stride ..
        // s*stride+stride-1.
        idx1 = GPU.ilacc.Allocate1D<int>(default(TParams).dictSz * default(TParams).stride);
        if (default(TParams).stages > 1) {
            idx2 = GPU.ilacc.Allocate1D<int>(default(TParams).dictSz * default(TParams).stride);
        }
        if (default(TParams).stages > 2) {
            idx3 = GPU.ilacc.Allocate1D<int>(default(TParams).dictSz * default(TParams).stride);
        }
        // GenDict also indexes this buffer by dictionary slot and scans it up to dictSz-1, so
        // querySz must be at least dictSz.
        reduceIdx = GPU.ilacc.Allocate1D<int>(default(TParams).querySz);
        ResultIdx = GPU.ilacc.Allocate1D<int>(default(TParams).oxyzSz);
        hitSlot = GPU.ilacc.Allocate1D<int>(default(TParams).querySz);
        failIdx = GPU.ilacc.Allocate1D<int>(default(TParams).querySz);
        if (default(TParams).stages > 1) {
            compressedIdx1Buffer = GPU.ilacc.Allocate1D<int>(default(TParams).querySz);
        }
        if (default(TParams).stages > 2) {
            compressedIdx2Buffer = GPU.ilacc.Allocate1D<int>(default(TParams).querySz);
        }
        dict1 = GPU.ilacc.Allocate1D<DictStruct>(default(TParams).dictSz);
        // Zeroing is required because a hash of 0 marks an empty slot for PutSlot's
        // compare-exchange.
        dict1.MemSetToZero(stream);
        
        if (default(TParams).stages > 1) {
            dict2 = GPU.ilacc.Allocate1D<DictStruct>(default(TParams).dictSz);
            dict2.MemSetToZero(stream);
        }
        if (default(TParams).stages > 2) {
            dict3 = GPU.ilacc.Allocate1D<DictStruct>(default(TParams).dictSz);
            dict3.MemSetToZero(stream);
        }
        
        Console.WriteLine("> Inited GPU NN structure: " + name);
    }

    /// <summary>
    /// Per query, holds -1 for no hit, then a slot index during lookup, and after NN the index of
    /// the chosen item in vectors.
    /// </summary>
    public MemoryBuffer1D<int, Stride1D.Dense> hitSlot;
    Scan<int, Stride1D.Dense, Stride1D.Dense> scan;
    /// <summary>
    /// Assigned by GenDict from the caller's buffer and read by NNNoSync and Traverse; it is not
    /// allocated here.
    /// </summary>
    MemoryBuffer1D<TIndexed, Stride1D.Dense> vectors;
    
    MemoryBuffer1D<int, Stride1D.Dense> idx1;
    MemoryBuffer1D<int, Stride1D.Dense> idx2;
    MemoryBuffer1D<int, Stride1D.Dense> idx3;
    
    MemoryBuffer1D<int, Stride1D.Dense> reduceIdx;
    MemoryBuffer1D<int, Stride1D.Dense> ResultIdx;

    MemoryBuffer1D<int, Stride1D.Dense> tmpIdxBuffer;
    MemoryBuffer1D<int, Stride1D.Dense> tempBuffer;
    /// <summary>
    /// Written per thread as 1 for a miss and 0 for a hit; at stages 2 and 3 it is indexed by
    /// compacted position, not by query id.
    /// </summary>
    MemoryBuffer1D<int, Stride1D.Dense> failIdx;
    /// <summary>
    /// Holds the query ids that missed dict1, and compressedIdx2Buffer those that also missed
    /// dict2; both lists feed the later NNIdx and NNDistCmpIdx launches.
    /// </summary>
    MemoryBuffer1D<int, Stride1D.Dense> compressedIdx1Buffer;
    MemoryBuffer1D<int, Stride1D.Dense> compressedIdx2Buffer;
    
    MemoryBuffer1D<DictStruct, Stride1D.Dense> dict1;
    MemoryBuffer1D<DictStruct, Stride1D.Dense> dict2;
    MemoryBuffer1D<DictStruct, Stride1D.Dense> dict3;

    AcceleratorStream stream;
    
    /// <summary>
    /// One hash-table slot: hash is the cell id (0 means empty), len counts insertions, and x, y, z
    /// are the integer cell coordinates that were inserted.
    /// </summary>
    public struct DictStruct
    {
        public int hash;
        /// <summary>
        /// Can exceed stride, because it counts every insertion while only stride of them are
        /// stored; readers clamp with Math.Min.
        /// </summary>
        public int len;
        public int x;
        public int y;
        public int z;
    }
    /// <summary>
    /// Maps a value to integer cell coordinates; the same sloter type must be used when building a
    /// level and when querying it.
    /// </summary>
    public interface ISloter<TIn>
        where TIn : unmanaged
    {
        (int x, int y, int z) Hash(TIn what);
        

    }
    /// <summary>
    /// Squared distance from a query to a dict1 cell, placing cell (x,y,z) at (x,y,z)*stage1Rect;
    /// used to choose which dict1 member of a dict2 slot a query continues with.
    /// </summary>
    private struct VectorDictStage2 : IDist<DictStruct, Vector3> {
        public float Dist(DictStruct dictk, Vector3 what) {
            // per component: ILGPU 1.5.3 cannot compile .NET 10's vectorised Vector3 operators
            float r = default(TParams).stage1Rect, dx = dictk.x * r - what.X, dy = dictk.y * r - what.Y, dz = dictk.z * r - what.Z;
            return dx * dx + dy * dy + dz * dz;
        }
    }
    /// <summary>
    /// Same as stage 2, but for dict2 cells, whose coordinates were already divided by stage2X, so
    /// the scale is stage1Rect*stage2X.
    /// </summary>
    private struct VectorDictStage3 : IDist<DictStruct, Vector3> {
        public float Dist(DictStruct dictk, Vector3 what) {
            float r = default(TParams).stage1Rect * default(TParams).stage2X, dx = dictk.x * r - what.X, dy = dictk.y * r - what.Y, dz = dictk.z * r - what.Z;
            return dx * dx + dy * dy + dz * dz;
        }
    }
    
    // work best with vec3
    private struct Sloter2X<TPrev> : ISloter<Vector3>
        where TPrev : ISloter<Vector3> 
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public (int x, int y, int z) Hash(Vector3 what)
        {
            (int x, int y, int z) = default(TPrev).Hash(what);
                
            // The float division plus floor rounds toward negative infinity: with stage2X 4, a
            // cell x of 5 gives 1 and -3 gives -1, matching SloterDict2X on stored dict1
            // coordinates.
            x = (int)Math.Floor((float)x / default(TParams).stage2X);
            y = (int)Math.Floor((float)y / default(TParams).stage2X);
            z = (int)Math.Floor((float)z / default(TParams).stage2X);
             
            return (x, y, z);
        }   
    }
    /// <summary>
    /// Coarsens a stored dict1 entry by stage2X, so a dict2 cell groups stage2X³ dict1 cells plus
    /// the +1 neighbour offsets PutSlot adds.
    /// </summary>
    private struct SloterDict2X : ISloter<DictStruct>
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public (int x, int y, int z) Hash(DictStruct what)
        {
            var x = (int)Math.Floor((float)what.x / default(TParams).stage2X);
            var y = (int)Math.Floor((float)what.y / default(TParams).stage2X);
            var z = (int)Math.Floor((float)what.z / default(TParams).stage2X);
            return (x, y, z);
        }
    
    }
    
    /// <summary>
    /// Kernel over all queries: thread i replaces hitSlot[i] with the nearest member of its slot.
    /// </summary>
    public static void NNDistCmp<TType, TDict, TCmp>(Index1D i, 
        ArrayView<TType> vecs,
        ArrayView<int> dictIdx, 
        ArrayView<DictStruct> dict,
        ArrayView<TDict> dictVecs,
        ArrayView<int> hitSlot
        )
        where TType : unmanaged 
        where TDict : unmanaged
        where TCmp : struct, IDist<TDict, TType>
    {
        TestDist<TCmp, TDict, TType>(ref hitSlot, (int)i, ref dict, ref dictIdx, ref dictVecs, ref vecs);
    }
    /// <summary>
    /// Same as NNDistCmp, but thread i works on query idx[i], so it runs only over a compacted
    /// subset of queries.
    /// </summary>
    public static void NNDistCmpIdx<TType, TDict, TCmp>(Index1D i, 
        ArrayView<TType> vecs,
        ArrayView<int> idx, 
        ArrayView<int> dictIdx, 
        ArrayView<DictStruct> dict,
        ArrayView<TDict> dictVecs,
        ArrayView<int> hitSlot
    )
        where TType : unmanaged 
        where TDict : unmanaged
        where TCmp : struct, IDist<TDict, TType>
    {
        TestDist<TCmp, TDict, TType>(ref hitSlot, idx[i], ref dict, ref dictIdx, ref dictVecs, ref vecs);
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void TestDist
        <TCmp, TDict, TType>(ref ArrayView<int> hitSlot, 
            int id, 
        ref ArrayView<DictStruct> dict,
        ref ArrayView<int> dictIdx, 
        ref ArrayView<TDict> dictVecs, 
        ref ArrayView<TType> vecs
    )
        where TCmp : struct, IDist<TDict, TType>
        where TDict : unmanaged
        where TType : unmanaged
    {
        // Reads the slot found by lookup and overwrites it in place with the best member index,
        // which is why refinement passes must run from the coarsest level down.
        var i = hitSlot[id];
        if (i == -1)
        {
            hitSlot[id] = -1;
            return;
        }
        var dk = dict[i];
        
        var dist = float.MaxValue;
        var bestI = -1;
        // Only the first stride entries of a slot's run are stored, so a slot with len 20 and
        // stride 8 compares just 8 candidates.
        for (var k = 0; k < Math.Min(dk.len, default(TParams).stride); k++) {
            var dkvi = dictIdx[i * default(TParams).stride + k];
            // dictVecs is indexed by the stored member id: an item index at level 1, or a
            // lower-level slot index when refining dict3 or dict2 hits.
            var pdist = default(TCmp).Dist(dictVecs[dkvi], vecs[id]);
            if (pdist < dist)
            {
                bestI = dkvi;
                dist = pdist;
            }
        }
        // Stays -1 if no candidate distance is below float.MaxValue, for example when every
        // distance is infinite or NaN.
        hitSlot[id] = bestI;
    }

    /// <summary>
    /// Stage-1 lookup kernel: thread i looks up query i and writes its hit flag at failedIdx[i].
    /// </summary>
    public static void NN<TType, TSloter>(Index1D i, 
        ArrayView<TType> vecs,
        ArrayView<DictStruct> dict,
        ArrayView<int> hitSlot,
        ArrayView<int> failedIdx
        )
        where TType : unmanaged 
        where TSloter : unmanaged, ISloter<TType>
    {
        var pos = vecs[i];
        
        TestNn<TSloter, TType>(ref pos, ref dict, ref hitSlot, (int)i, ref failedIdx[i]);
    }

    public static void NNIdx<TType, TSloter>(Index1D i,
        ArrayView<TType> vecs,
        ArrayView<int> idx, 
        ArrayView<DictStruct> dict,
        ArrayView<int> hitSlot,
        ArrayView<int> failedIdx)
        where TType : unmanaged
        where TSloter : struct, ISloter<TType>
    {
        // The query id comes from the compacted list, so hitSlot is written at the original id
        // while failedIdx is written at compacted position i.
        var id = idx[i];
        var pos = vecs[id];
        
        TestNn<TSloter, TType>(ref pos, ref dict, ref hitSlot, id, ref failedIdx[i]);
    }
    /// <summary>
    /// Looks a cell up with the same probe sequence PutSlot used, stopping only on a matching hash;
    /// an empty slot does not end the search, so a miss always costs maxRetries probes.
    /// </summary>
    private static void TestNn<TSloter, TType>(ref TType pos,
        ref ArrayView<DictStruct> dict, 
        ref ArrayView<int> hitSlot, 
        int id,
        ref int failedIdx)
        where TSloter : struct, ISloter<TType>
        where TType : unmanaged
    {
        var h1 = default(TParams).h1;
        var h2 = default(TParams).h2;
        
        (int x, int y, int z) = default(TSloter).Hash(pos);
        
        int hashCode = toId(x, y, z);
        var nHash = (uint)hashCode;
        // Casting to uint first keeps the slot non-negative for negative cell ids.
        var i = (int)(nHash % default(TParams).dictSz);
        for (int probe = 0; probe < default(TParams).maxRetries; probe++)
        {
            if (dict[i].hash == hashCode)
            {
                hitSlot[id] = i;
                failedIdx = 0;
                return;
            }
            
            // This step must match PutSlot's probe step exactly, or a lookup would not revisit the
            // slots that insertion tried.
            i = (int)((h1 * (uint)i + h2) % default(TParams).dictSz);
        }
        // On a miss hitSlot[id] is left unchanged, so it keeps the -1 set by NNSlotHit.
        failedIdx = 1;
    }
    

    /// <summary>
    /// Blocking form: returns once hitSlot holds an item index into vectors, or -1, for each of the
    /// first length queries.
    /// </summary>
    public void NN<TFinDist>(MemoryBuffer1D<Vector3, Stride1D.Dense> tmpQuery, int length)
        where TFinDist : unmanaged, IDist<TIndexed, Vector3>
    {
        NNNoSync<TFinDist>(tmpQuery, length);
        stream.Synchronize();
    }

    public void NNNoSync<TFinDist>(MemoryBuffer1D<Vector3, Stride1D.Dense> tmpQuery, int length)
        where TFinDist : unmanaged, IDist<TIndexed, Vector3>
    {
        
        // After this call hitSlot holds a dict1 slot or -1 for each query, whichever levels
        // produced the hit.
        NNSlotHit(length, tmpQuery);

        var accelerator = GPU.ilacc;
        // The final pass picks, for each query, the closest indexed item among the stored members
        // of its dict1 slot, using TFinDist.
        accelerator.LaunchAutoGrouped(
            NNDistCmp<Vector3, TIndexed, TFinDist>,
            stream,
            (Index1D)length,
            tmpQuery.View.BaseView,
            idx1.View.BaseView,
            dict1.View.BaseView,
            vectors.View.BaseView,
            hitSlot.View.BaseView
        );
    }
    
    

    /// <summary>
    /// For each query with a dict1 hit, folds every stored member of that slot into aggregate[i];
    /// queries without a hit leave their aggregate untouched.
    /// </summary>
    public static void NNDistTraverse<TAggregator, TAggregate>
        (Index1D i, 
        ArrayView<Vector3> vecs,
        ArrayView<int> dictIdx, 
        ArrayView<DictStruct> dict,
        ArrayView<TIndexed> dictVecs,
        ArrayView<int> hitSlot,
        ArrayView<TAggregate> aggregate
    )
        where TAggregator : struct, IAggregate<TAggregate, TIndexed>
        where TAggregate : unmanaged
    {
        var id = i;
        var hi = hitSlot[id];
        
        if (hi == -1)
        {
            hitSlot[id] = -1;
            return;
        }
        var dk = dict[hi];

        for (var k = 0; k < Math.Min(dk.len, default(TParams).stride); k++) {
            var dkvi = dictIdx[hi * default(TParams).stride + k];
            // Starts from the aggregate value already in the buffer, so the caller must initialise
            // aggregate before Traverse.
            aggregate[id] = default(TAggregator).Aggregate(aggregate[id], dictVecs[dkvi], vecs[id]);
        }
    }

    /// <summary>
    /// Runs the same level lookup as NN, then aggregates over the candidates instead of picking
    /// one, and blocks until the stream finishes.
    /// </summary>
    public void Traverse<TAggregate, TAggregator>(
        MemoryBuffer1D<Vector3, Stride1D.Dense> tmpQuery,
        int length,
        MemoryBuffer1D<TAggregate, Stride1D.Dense> aggregate
        )
        where TAggregate : unmanaged
        where TAggregator : struct, IAggregate<TAggregate, TIndexed>
    {
        NNSlotHit(length, tmpQuery);

        var accelerator = GPU.ilacc;
        accelerator.LaunchAutoGrouped
        (
            NNDistTraverse<TAggregator, TAggregate>,
            stream,
            (Index1D)length,
            tmpQuery.View.BaseView,
            idx1.View.BaseView,
            dict1.View.BaseView,
            vectors.View.BaseView,
            hitSlot.View.BaseView, 
            aggregate.View.BaseView
            
        );
        
        stream.Synchronize();
    }

    /// <summary>
    /// Resolves each query to a dict1 slot, falling back to coarser levels for misses and refining
    /// coarse hits back down to a dict1 slot.
    /// </summary>
    private void NNSlotHit(int length, MemoryBuffer1D<Vector3, Stride1D.Dense> tmpQuery)
    {
        // Setting every byte to 255 makes every int -1, the no-hit marker that TestDist and
        // NNDistTraverse check.
        hitSlot.MemSet(stream, 255);

        var accelerator = GPU.ilacc;
        accelerator.LaunchAutoGrouped(
            NN<Vector3, VectorSloterR<TParams, TIndexed>>,
            stream,
            (Index1D)length,
            tmpQuery.View.BaseView,
            dict1.View.BaseView,
            hitSlot.View.BaseView,
            failIdx.View.BaseView
        );
        if (default(TParams).stages > 1)
        {
            // The inclusive scan of miss flags gives each missing query its 1-based position among
            // the misses. For flags 0,1,1,0 it yields 0,1,2,2, so nextLength reads 2.
            scan.Invoke(stream, failIdx.View, reduceIdx.View, tempBuffer.View);

            // Only the first length flags were written this round; an inclusive prefix up to
            // length-1 depends on nothing beyond them.
            var nextLength = reduceIdx.View.SubView(length - 1, 1).GetAsArray1D(stream)[0];

            
            if (nextLength > 0)
            {
                accelerator.LaunchAutoGrouped(
                    GPU.CompressIdx,
                    stream,
                    (Index1D)length,
                    compressedIdx1Buffer.View.BaseView,
                    reduceIdx.View.BaseView
                );
            
                // Misses retry at dict2 by coarsening their stage-1 cell by stage2X. Hits store a
                // dict2 slot in hitSlot, and failIdx now holds flags per compacted position.
                accelerator.LaunchAutoGrouped(
                    NNIdx<Vector3, Sloter2X<VectorSloterR<TParams, TIndexed>>>,
                    stream,
                    (Index1D)nextLength,
                    tmpQuery.View.BaseView,
                    compressedIdx1Buffer.View.BaseView,
                    dict2.View.BaseView,
                    hitSlot.View.BaseView,
                    failIdx.View.BaseView
                );
                
                // Rescans the stage-2 flags, so reduceIdx[nextLength-1] counts the queries that
                // also missed dict2.
                scan.Invoke(stream, failIdx.View, reduceIdx.View, tempBuffer.View);
                
                // Level 3 NN

                if (default(TParams).stages > 2)
                {
                    var nextLength2 = reduceIdx.View.SubView(nextLength - 1, 1).GetAsArray1D(stream)[0];

                    if (nextLength2 > 0)
                    {
                        // Carries the query ids in compressedIdx1Buffer forward into
                        // compressedIdx2Buffer for the stage-2 misses, so that the stage-3
                        // launches still address original query ids.
                        accelerator.LaunchAutoGrouped(
                            GPU.Compress<int>,
                            stream,
                            (Index1D)length,
                            compressedIdx1Buffer.View.BaseView,
                            compressedIdx2Buffer.View.BaseView,
                            reduceIdx.View.BaseView
                        );
            
                        // Coarsens once more by stage2X and looks the query up in dict3, writing a
                        // dict3 slot into hitSlot on a hit.
                        accelerator.LaunchAutoGrouped(
                            NNIdx<Vector3, Sloter2X<Sloter2X<VectorSloterR<TParams, TIndexed>>>>,
                            stream,
                            (Index1D)nextLength2,
                            tmpQuery.View.BaseView,
                            compressedIdx2Buffer.View.BaseView,
                            dict3.View.BaseView,
                            hitSlot.View.BaseView,
                            failIdx.View.BaseView
                        );
                        
                        scan.Invoke(stream, failIdx.View, reduceIdx.View, tempBuffer.View);
                        
                        // Turns each dict3 hit into the nearest dict2 slot among that slot's idx3
                        // members. It must run before the stage-2 refinement below, which expects
                        // dict2 slots.
                        accelerator.LaunchAutoGrouped(
                            NNDistCmpIdx<Vector3, DictStruct, VectorDictStage3>,
                            stream,
                            (Index1D)nextLength2,
                            tmpQuery.View.BaseView,
                            compressedIdx2Buffer.View.BaseView,
                            idx3.View.BaseView,
                            dict3.View.BaseView,
                            dict2.View.BaseView,
                            hitSlot.View.BaseView
                        );
                    }
                    
                
                    
                }
            
            
                // Covers every dict1 miss: queries with a dict2 slot, found directly or from
                // dict3, get the nearest dict1 slot from idx2, and misses at every level keep -1.
                accelerator.LaunchAutoGrouped(
                    NNDistCmpIdx<Vector3, DictStruct, VectorDictStage2>,
                    stream,
                    (Index1D)nextLength,
                    tmpQuery.View.BaseView,
                    compressedIdx1Buffer.View.BaseView,
                    idx2.View.BaseView,
                    dict2.View.BaseView,
                    dict1.View.BaseView,
                    hitSlot.View.BaseView
                );
            }
            
        }
    }

    /// <summary>
    /// Builds every level from length items; gpuVecs must stay alive and unchanged while queries
    /// use this index, because only the reference is kept.
    /// </summary>
    public void GenDict<TSloter1>(MemoryBuffer1D<TIndexed, Stride1D.Dense> gpuVecs, int length)
        where TSloter1 : struct, ISloter<TIndexed>
    {
        vectors = gpuVecs;

        // reduceIdx collects per-slot occupied flags during insertion, so it must be cleared
        // first.
        reduceIdx.MemSetToZero(stream);
        
        dict1.MemSetToZero(stream);
        var accelerator = GPU.ilacc;
        // Launches eight threads per item; thread i handles item i/8 and, through its low three
        // bits, one of the eight +0/+1 cell offsets.
        accelerator.LaunchAutoGrouped(
            NNHierarchy<TIndexed, TSloter1>,
            stream,
            (Index1D)(length * 8),
            gpuVecs.View.BaseView,
            idx1.View.BaseView,
            dict1.View.BaseView,
            reduceIdx.View.BaseView
        );
        
        if (default(TParams).stages > 1)
        {
            dict2.MemSetToZero(stream);
            // Scanning the occupied flags turns each occupied dict1 slot into a running count, so
            // the last entry, read into res, is the number of occupied slots.
            scan.Invoke(stream, reduceIdx.View, ResultIdx.View, tempBuffer.View);
            var res = ResultIdx.View.SubView((long)(default(TParams).dictSz - 1), 1).GetAsArray1D(stream);
            // Fills tmpIdxBuffer from the scan; the next launch reads its first res[0] entries as
            // dict1 slot indices.
            accelerator.LaunchAutoGrouped(
                GPU.CompressIdx,
                stream,
                (Index1D)(int)default(TParams).dictSz,
                tmpIdxBuffer.View.BaseView,
                ResultIdx.View.BaseView
            );
            // Cleared again so that it records occupied dict2 slots for the stage-3 scan.
            reduceIdx.MemSetToZero(stream);

            // Inserts each occupied dict1 slot, treated as an item with its cell coordinates, into
            // dict2, so idx2 stores dict1 slot indices rather than item indices.
            accelerator.LaunchAutoGrouped(
                NNHierarchyIdx<DictStruct, SloterDict2X>,
                stream,
                (Index1D)(res[0] * 8),
                tmpIdxBuffer.View.BaseView,
                dict1.View.BaseView,
                idx2.View.BaseView,
                dict2.View.BaseView,
                reduceIdx.View.BaseView
            );
            
            if (default(TParams).stages > 2)
            {
                dict3.MemSetToZero(stream);
                // Scans the occupancy flags gathered during the dict2 insertion to count and list
                // the occupied dict2 slots.
                scan.Invoke(stream, reduceIdx.View, ResultIdx.View, tempBuffer.View);
                var res2 = ResultIdx.View.SubView((long)(default(TParams).dictSz - 1), 1).GetAsArray1D(stream);
                accelerator.LaunchAutoGrouped(
                    GPU.CompressIdx,
                    stream,
                    (Index1D)(int)default(TParams).dictSz,
                    tmpIdxBuffer.View.BaseView,
                    ResultIdx.View.BaseView
                );
                // Builds dict3 from the occupied dict2 slots in the same way, so idx3 stores dict2
                // slot indices.
                accelerator.LaunchAutoGrouped(
                    NNHierarchyIdx<DictStruct, SloterDict2X>,
                    stream,
                    (Index1D)(res2[0] * 8),
                    tmpIdxBuffer.View.BaseView,
                    dict2.View.BaseView,
                    idx3.View.BaseView,
                    dict3.View.BaseView,
                    reduceIdx.View.BaseView
                );
            
            
            }
        }
        // Queries may rely on the levels being complete only after this wait.
        stream.Synchronize();
    }

    
    
    
    /// <summary>
    /// Level-1 insertion kernel: eight threads per item, each inserting the item's index into one
    /// neighbouring cell.
    /// </summary>
    public static void NNHierarchy<TType, TSloter>(Index1D i, 
        ArrayView<TType> vecs, 
        ArrayView<int> idx,
        ArrayView<DictStruct> dict,
        ArrayView<int> reduceIdx
        )
        where TType : unmanaged 
        where TSloter : struct, ISloter<TType>
    {
        var id = i / 8;
        var pos = vecs[id];
        PutSlot<TSloter, TType>(ref pos, i, ref dict, ref reduceIdx, ref idx, id);
    }
    
    public static void NNHierarchyIdx<TType, TSloter>(Index1D i, 
        ArrayView<int> idxVec, 
        ArrayView<TType> vecs, 
        ArrayView<int> idx,
        ArrayView<DictStruct> dict,
        ArrayView<int> reduceIdx
    )
        where TType : unmanaged 
        where TSloter : struct, ISloter<TType>
    {
        // Thread i reads the slot index it inserts from idxVec[i/8], and that lower-level slot
        // index is what gets stored in idx.
        var id = idxVec[i / 8];
        var pos = vecs[id];
        PutSlot<TSloter, TType>(ref pos, i, ref dict, ref reduceIdx, ref idx, id);
    }
    
    /// <summary>
    /// Inserts id into the cell of pos shifted by the offset bits of i, claiming or joining a slot
    /// by open addressing; after maxRetries probes without a free or matching slot, the insertion
    /// is dropped.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void PutSlot<
    TSloter
    , TType>(ref TType pos, Index1D i, 
        ref ArrayView<DictStruct> dict,
        ref ArrayView<int> reduceIdx,
        ref ArrayView<int> idx,
        Index1D id
        )
        where TSloter : struct, ISloter<TType>
        where TType : unmanaged 
    {
        var h1 = default(TParams).h1;
        var h2 = default(TParams).h2;
        
        (int x, int y, int z) = default(TSloter).Hash(pos);
        
        // A cleared bit adds 1 on that axis, so i & 7 of 7 keeps the cell and 0 shifts it by +1 on
        // all three axes.
        if(((uint)i & 1)==0)
            x++;
        if(((uint)i & 2)==0)
            y++;
        if(((uint)i & 4)==0)
            z++;
        
        int hashCode = toId(x, y, z);

        var nHash = (uint)hashCode;

        var slot = (int)(nHash % default(TParams).dictSz);
        for (int probe = 0; probe < default(TParams).maxRetries; probe++)
        {
            // Atomically claims an empty slot (hash 0) for this cell; the returned old value tells
            // whether the slot was free, already this cell's, or taken by another cell.
            var previousHash = Atomic.CompareExchange(ref dict[slot].hash, 0, hashCode);
            if (previousHash == hashCode || previousHash == 0)
            {
                // Flags the slot as occupied so that GenDict's scan can count and list it.
                reduceIdx[slot] = 1;
                // Concurrent writers only reach this point for a matching hash, so they write the
                // coordinates of the same cell id.
                dict[slot].x = x;
                dict[slot].y = y;
                dict[slot].z = z;

                // previousLen is the count before this insertion. While it is below stride, it is the
                // member's position in the slot's run.
                var previousLen = Atomic.Add(ref dict[slot].len, 1);

                // Atomic.Add returns the count before this insertion, which gives each of the
                // first stride members a distinct position without locks.
                if (previousLen < default(TParams).stride)
                {
                    idx[slot * default(TParams).stride + previousLen] = (int)id;
                }
                else
                {
                    // Once the slot's run is full, the point overwrites a member only when pxor %
                    // previousLen < stride. For example, with stride 8 and previousLen 20 it replaces the entry
                    // at pxor % 8 when pxor % 20 is 0..7.
                    var pxor = (uint)(h1 * nHash + h2) & 65535u;
                    var px = pxor % previousLen;
                    if(px<default(TParams).stride)
                        idx[slot * default(TParams).stride + pxor % default(TParams).stride] = (int)id;
                }
                break;
            }
            
            // Same probe sequence as TestNn, so a later lookup visits the slots in the same order.
            slot = (int)((h1 * (uint)slot + h2) % default(TParams).dictSz);
        }
        
    }
}
#pragma warning restore CS8777 // Parameter must have a non-null value when exiting.
