/*
 * Static open-addressing hash table stored in a GPU ArrayView. Key k is probed at up to ten slots,
 * slot i being (rnds[2i]*k + rnds[2i+1]) mod dictlen. A K of 0 marks an empty slot, so key 0
 * cannot be stored and the view must start zeroed.
 */
using ILGPU;
using ILGPU.Algorithms;
using ILGPU.Runtime;
using ILGPU.Runtime.Cuda;

namespace DetourDance.GPULib;
public class ILDict<T> where T : unmanaged
{
	public struct KVPair{
		public int K;
		public T V;
	}
	public static readonly uint[] rnds = [
		3543764227u, 4097877221u, 3642913321u, 3567237353u, 2294909083u, 3193692941u, 2560269653u, 2306424403u, 3052360187u, 1863507203u,
		2243316077u, 1136873611u, 2418908003u, 1344875621u, 4019331119u, 2566796957u, 2588616493u, 3129009133u, 3091343249u, 1188055391u,
		];
	public static void Add(int k, T v, ArrayView<KVPair> s, int dictlen){
		KVPair pair = new KVPair() { K = k, V=v };
		for(int i =0;i<10;i++){
			long residue = ((long)rnds[2 * i]*(long)k + rnds[2 * i + 1]) % dictlen;
			// An existing key is overwritten in place. If all ten probed slots hold other keys,
			// the pair is dropped without any signal.
			if (s[residue].K == 0 || s[residue].K == k) {
				s[residue] = pair;
				return;
			}
		}
	}
	public static (bool, T) Get(int k, ArrayView<KVPair> s, int dictlen)
	{
		for (int i = 0; i < 10; i++)
		{
			long residue = ((long)rnds[2 * i] * (long)k + rnds[2 * i + 1]) % dictlen;
			if (s[residue].K == k)
			{
				return (true, s[residue].V);
			}
		}
		return (false, default);
	}
	public static (bool, T) GetOrAdd(int k, T v, ArrayView<KVPair> s, int dictlen)
	{
		for (int i = 0; i < 10; i++)
		{
			long residue = ((long)rnds[2 * i] * (long)k + rnds[2 * i + 1]) % dictlen;
			if (s[residue].K == k)
			{
				return (true, s[residue].V);
			}else if (s[residue].K == 0)
			{
				s[residue] = new KVPair() { K = k, V=v };
				return (true, v);
			}
		}
		return (false, default);
	}
}
