/*
 * Implements the XTEA block cipher over little-endian 32-bit word pairs, either in 8-byte blocks
 * of a byte array or as a single two-word block. Filter runs the rounds forward with sum rising
 * from 0, and Process runs them backward from 32 times delta, so each undoes the other under the
 * same key. The DATATYPE overloads pick one of four static keys, whose words 0 and 3 the static
 * constructor adjusts once, and then call the overloads that take an explicit four-word key.
 */
namespace Utils {
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// 加密解密工具，輸入為：密文、密鑰，輸出為明文。
	/// 回傳為 null 時表示輸入參數無效。
	/// </summary>
	public static class DataStream {
		/// <summary>
		/// 加解密所需的參數
		/// </summary>
		static uint[] DefaultKey = new uint[] { 0x00000000, 0x00000000, 0x00000000, 0x00000000 };
		static uint[] AiKey = new uint[] { 0x00000000, 0x00000000, 0x00000000, 0x00000000 };

		static uint[] Cdc2kWinKey = new uint[] { 0x00000000, 0x00000000, 0x00000000, 0x00000000 };

		static uint[] VmKey = new uint[] { 0x00000000, 0x00000000, 0x00000000, 0x00000000 };

		/// <summary>
		/// Runs once before first use, so every DATATYPE lookup sees the adjusted words; keys
		/// passed directly to the uint[] overloads are used exactly as given.
		/// </summary>
		static DataStream() {
			DefaultKey[0] = SwapEdgeNibbles(DefaultKey[0]);
			DefaultKey[3] = SwapEdgeNibbles(DefaultKey[3]);

			AiKey[0] = SwapEdgeNibbles(AiKey[0]);
			AiKey[3] = SwapEdgeNibbles(AiKey[3]);

			Cdc2kWinKey[0] = SwapEdgeNibbles(Cdc2kWinKey[0]);
			Cdc2kWinKey[3] = SwapEdgeNibbles(Cdc2kWinKey[3]);

			VmKey[0] = SwapEdgeNibbles(VmKey[0]);
			VmKey[3] = SwapEdgeNibbles(VmKey[3]);
		}

		/// <summary>
		/// Exchanges the high nibble of byte 3 with the low nibble of byte 0 of the value's
		/// in-memory bytes, which on little-endian hardware swaps the top and bottom hex digits:
		/// 0x12345678 becomes 0x82345671.
		/// </summary>
		static uint SwapEdgeNibbles(uint num) {
			var byteArray = Util.GetByteArrayFromValue(num);
			byte t = byteArray[3];
			t >>= 4;
			var _t = byteArray[0];
			_t &= 15;
			byteArray[0] &= 240;
			byteArray[0] |= t;
			_t <<= 4;
			byteArray[3] &= 15;
			byteArray[3] |= _t;
			return Util.Get32BitsValueFromByteArray(byteArray);
		}

		/// <summary>
		/// 加解密時所參照的資料來源。
		/// 	UNKNOWN,
		/// 	R3K,
		/// 	Ai,
		/// 	TERMINAL,
		/// 	MANAGER,
		/// 	CDC2KWin,
		/// 	VM,
		/// 	NewAge
		/// </summary>
		public enum DATATYPE {
			UNKNOWN,
			R3K,
			Ai,
			TERMINAL,
			MANAGER,
			CDC2KWin,
			VM,
			NewAge
		}

		/// <summary>
		/// 解密
		/// </summary>
		/// <param name="data1">密文</param>
		/// <param name="data2">明文</param>
		/// <param name="offset">位移</param>
		/// <param name="type">明文資料來源</param>
		/// <returns></returns>
		public static byte[] Filter(byte[] data1, byte[] data2, int offset, DATATYPE type) {
			// Ai, CDC2KWin and VM have their own keys; every other DATATYPE, UNKNOWN included,
			// uses DefaultKey.
			uint[] key = DefaultKey;
			switch (type) {
				case DATATYPE.Ai:
					key = AiKey;
					break;
				case DATATYPE.CDC2KWin:
					key = Cdc2kWinKey;
					break;
				case DATATYPE.VM:
					key = VmKey;
					break;
			}

			return Filter(data1, data2, key, offset);
		}

		/// <summary>
		/// 解密
		/// </summary>
		/// <param name="data1">密文</param>
		/// <param name="data2">明文</param>
		/// <param name="criteria">參照的資料來源</param>
		/// <param name="offset">位移</param>
		/// <returns></returns>
		public static byte[] Filter(byte[] data1, byte[] data2, uint[] criteria, int offset) {
			if (data1 == null || data2 == null || criteria == null || criteria.Length != 4) {
				return null;
			}

			// i is how far the bytes after offset fall short of whole 8-byte blocks; a negative
			// remainder returns null.
			int i = (data1.Length - offset) % 8;
			if (i < 0) {
				return null;
			}

			byte[] bytArray;
			// Example: 13 bytes with offset 2 leave 11 bytes and remainder 3, so the data is
			// copied into an 18-byte zero-padded buffer that holds two full blocks.
			if (i > 0) {
				bytArray = new byte[data1.Length + 8 - i];
				data1.CopyTo(bytArray, 0);
			} else {
				bytArray = data1;
			}

			// A wrongly sized output is replaced by a new array, so callers must use the return
			// value rather than the buffer they passed.
			if (data2.Length != bytArray.Length)
				data2 = new byte[bytArray.Length];

			// The first offset bytes are copied through uncoded.
			Array.Copy(bytArray, 0, data2, 0, offset);

			int j = offset;
			uint delta = 0x9E3779B9;
			// Each pass reads two little-endian words from 8 bytes, runs 32 cycles and writes them
			// back at the same positions; because both words are read before any write, data2 may
			// be the input array itself.
			while (j + 8 <= bytArray.Length) {
				uint y = 0;
				uint z = 0;
				uint sum = 0;
				uint n = 32;

				y |= bytArray[j + 3];
				y <<= 8;
				y |= bytArray[j + 2];
				y <<= 8;
				y |= bytArray[j + 1];
				y <<= 8;
				y |= bytArray[j];
				j += 4;

				z |= bytArray[j + 3];
				z <<= 8;
				z |= bytArray[j + 2];
				z <<= 8;
				z |= bytArray[j + 1];
				z <<= 8;
				z |= bytArray[j];
				j += 4;

				// Key words are picked by the low two bits of sum before it advances and by bits
				// 11 and 12 after it.
				while (n-- != 0) {
					y += (((z << 4) ^ (z >> 5)) + z) ^ (sum + criteria[(int)sum & 3]);
					sum += delta;
					z += (((y << 4) ^ (y >> 5)) + y) ^ (sum + criteria[(int)(sum >> 11) & 3]);
				}

				// k starts at the block's last byte: z fills bytes 4 to 7 and y bytes 0 to 3, low
				// byte first.
				int k = j;
				k--;
				data2[k - 3] = (byte)(z & 0xFF);
				z >>= 8;
				data2[k - 2] = (byte)(z & 0xFF);
				z >>= 8;
				data2[k - 1] = (byte)(z & 0xFF);
				z >>= 8;
				data2[k] = (byte)(z & 0xFF);

				k -= 4;
				data2[k - 3] = (byte)(y & 0xFF);
				y >>= 8;
				data2[k - 2] = (byte)(y & 0xFF);
				y >>= 8;
				data2[k - 1] = (byte)(y & 0xFF);
				y >>= 8;
				data2[k] = (byte)(y & 0xFF);
			}

			return data2;
		}

		/// <summary>
		/// 解密
		/// </summary>
		/// <param name="data1">密文</param>
		/// <param name="data2">明文</param>
		/// <param name="criteria">參照的資料來源</param>
		/// <returns></returns>
		public static bool Filter(uint[] data1, ref uint[] data2, uint[] criteria) {
			// Codes one block given as two words and returns false rather than null on bad input;
			// only the elements of data2 are written.
			if (data1 == null || data2 == null || criteria == null || data1.Length != 2 || data2.Length != 2 || criteria.Length != 4) {
				return false;
			}

			uint y = data1[0];
			uint z = data1[1];
			uint sum = 0;
			uint n = 32;
			uint DELTA = 0x9e3779b9;

			while (n-- != 0) {
				{
					y += (((z << 4) ^ (z >> 5)) + z) ^ (sum + criteria[(int)sum & 3]);
				}
				sum += DELTA;
				{
					z += (((y << 4) ^ (y >> 5)) + y) ^ (sum + criteria[(int)(sum >> 11) & 3]);
				}
			}
			data2[0] = y;
			data2[1] = z;
			return true;
		}

		/// <summary>
		/// 加密
		/// </summary>
		/// <param name="data1">明文</param>
		/// <param name="data2">密文</param>
		/// <param name="offset">位移</param>
		/// <param name="type">加密資料來源</param>
		/// <returns></returns>
		public static byte[] Process(byte[] data1, byte[] data2, int offset, DATATYPE type) {
			uint[] key = DefaultKey;
			switch (type) {
				case DATATYPE.Ai:
					key = AiKey;
					break;
				case DATATYPE.CDC2KWin:
					key = Cdc2kWinKey;
					break;
				case DATATYPE.VM:
					key = VmKey;
					break;
			}

			return Process(data1, data2, key, offset);
		}

		/// <summary>
		/// 加密
		/// </summary>
		/// <param name="data1">明文</param>
		/// <param name="data2">密文</param>
		/// <param name="criteria">加密資料來源</param>
		/// <param name="offset">位移</param>
		/// <returns></returns>
		public static byte[] Process(byte[] data1, byte[] data2, uint[] criteria, int offset) {
			// Validation, padding, the offset copy and the block layout match the byte[] Filter;
			// only the direction of the rounds differs.
			if (data1 == null || data2 == null || criteria == null || criteria.Length != 4) {
				return null;
			}

			int i = (data1.Length - offset) % 8;
			if (i < 0) {
				return null;
			}

			byte[] bytArray;
			if (i > 0) {
				bytArray = new byte[data1.Length + 8 - i];
				data1.CopyTo(bytArray, 0);
			} else {
				bytArray = data1;
			}

			if (data2.Length != bytArray.Length)
				data2 = new byte[bytArray.Length];
			Array.Copy(bytArray, 0, data2, 0, offset);

			int j = offset;
			uint delta = 0x9E3779B9;
			while (j + 8 <= bytArray.Length) {
				uint y = 0;
				uint z = 0;
				// 0xC6EF3720 is 32 times delta modulo 2^32, the sum the forward rounds end with,
				// so counting down from it retraces them.
				uint sum = 0xC6EF3720;
				uint n = 32;

				y |= bytArray[j + 3];
				y <<= 8;
				y |= bytArray[j + 2];
				y <<= 8;
				y |= bytArray[j + 1];
				y <<= 8;
				y |= bytArray[j];
				j += 4;

				z |= bytArray[j + 3];
				z <<= 8;
				z |= bytArray[j + 2];
				z <<= 8;
				z |= bytArray[j + 1];
				z <<= 8;
				z |= bytArray[j];
				j += 4;

				while (n-- != 0) {
					// The forward steps run in reverse order with subtraction: z first with the
					// current sum, then sum drops, then y.
					z -= (((y << 4) ^ (y >> 5)) + y) ^ (sum + criteria[(int)(sum >> 11) & 3]);
					sum -= delta;
					y -= (((z << 4) ^ (z >> 5)) + z) ^ (sum + criteria[(int)sum & 3]);
				}

				int k = j;
				k--;
				data2[k - 3] = (byte)(z & 0xFF);
				z >>= 8;
				data2[k - 2] = (byte)(z & 0xFF);
				z >>= 8;
				data2[k - 1] = (byte)(z & 0xFF);
				z >>= 8;
				data2[k] = (byte)(z & 0xFF);

				k -= 4;
				data2[k - 3] = (byte)(y & 0xFF);
				y >>= 8;
				data2[k - 2] = (byte)(y & 0xFF);
				y >>= 8;
				data2[k - 1] = (byte)(y & 0xFF);
				y >>= 8;
				data2[k] = (byte)(y & 0xFF);
			}

			return data2;
		}

		/// <summary>
		/// 加密
		/// </summary>
		/// <param name="data1">明文</param>
		/// <param name="data2">密文</param>
		/// <param name="criteria">加密資料來源</param>
		/// <returns></returns>
		public static bool Process(uint[] data1, uint[] data2, uint[] criteria) {
			// Same checks as the uint[] Filter but in the inverse direction; data2 needs no ref
			// because only its elements change.
			if (data1 == null || data2 == null || criteria == null || data1.Length != 2 || data2.Length != 2 || criteria.Length != 4) {
				return false;
			}

			uint y = data1[0];
			uint z = data1[1];
			uint sum = 0xC6EF3720;
			uint n = 32;
			uint DELTA = 0x9e3779b9;

			while (n-- != 0) {
				{
					z -= (((y << 4) ^ (y >> 5)) + y) ^ (sum + criteria[(int)(sum >> 11) & 3]);
				}
				sum -= DELTA;
				{
					y -= (((z << 4) ^ (z >> 5)) + z) ^ (sum + criteria[(int)sum & 3]);
				}
			}
			data2[0] = y;
			data2[1] = z;
			return true;
		}
	}
}
