/*
 * Defines an 8-byte (value, position) pair whose reduce operation keeps the smaller value, for
 * finding a minimum and where it occurred on the GPU. Atomic updates go through ILGPU's
 * compare-exchange loop, with the pair reinterpreted as a single long for the swap.
 */
using System.Runtime.CompilerServices;
using ILGPU;
using ILGPU.Util;
using ILGPU.Algorithms;
using ILGPU.Algorithms.ScanReduceOperations;
using ILGPU.AtomicOperations;

namespace DetourDance.GPULib;
internal class Reducer
{
	readonly struct Entry(float val, int pos) : IScanReduceOperation<Entry>, IAtomicOperation<Entry>, ICompareExchangeOperation<Entry>
	{
		public float Val { get; } = val;
		public int Pos { get; } = pos;

		public string CLCommand => string.Empty;

		/// <summary>
		/// The identity loses to any entry whose Val is below float.MaxValue.
		/// </summary>
		public Entry Identity => new(float.MaxValue, int.MaxValue);

		/// <summary>
		/// When both Val fields are equal, the second entry wins.
		/// </summary>
		public Entry Apply(Entry first, Entry second) => Utilities.Select(first.Val < second.Val, first, second);
		public Entry Operation(Entry current, Entry value) => Apply(current, value);

		public void AtomicApply(ref Entry target, Entry value)
		{
			Atomic.MakeAtomic(ref target, value, this, this);
		}

		public Entry CompareExchange(ref Entry target, Entry compare, Entry value)
		{
			ref long tlong = ref Unsafe.As<Entry, long>(ref target);
			long compareL = Unsafe.As<Entry, long>(ref compare);
			long valL = Unsafe.As<Entry, long>(ref value);
			long reL = Atomic.CompareExchange(ref tlong, compareL, valL);
			return Unsafe.As<long, Entry>(ref reL);
		}

		public bool IsSame(Entry left, Entry right) => left.Val == right.Val && left.Pos == right.Pos;

		public override string ToString() => $"({Val}, {Pos})";
	}
}
