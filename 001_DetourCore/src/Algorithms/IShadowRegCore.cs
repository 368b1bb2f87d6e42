/*
 * Declares the contract for a disposable image-registration core: setup from image size and mesh
 * arrays, per-slot image loading and preprocessing, and pose registration.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;

namespace DetourCore.Algorithms
{
	public interface IShadowRegCore:IDisposable
	{
		public void Init(int width,int height,float[] meshX,float[] meshY);
		public void InitRegOnly();
		public void Load(byte[] image,int regIdx);
		public void Preprocess(int regIdx, int algoIdx);
		public void Set(int algoIdx);
		/// <summary>
		/// Returns a pose (X, Y, th) with a score; the position and range arguments bound the
		/// search.
		/// </summary>
		public (float X,float Y,float th,float score) Reg(int algoIdx,bool withPos ,float x, float y, float th, float thRange, float xyRange);
		public byte[] Crop(byte[] raw,int regIdx);
	}
}
