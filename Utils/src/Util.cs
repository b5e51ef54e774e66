/*
 * Provides small extension helpers: bounded array access, a reflective property dump, an additive
 * checksum, and conversions between byte arrays and numbers, IP strings and versions through
 * pinned memory and Marshal. It also converts to and from a decimal MMddHHmmss timestamp packed
 * into a UInt32.
 */
namespace Utils {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.InteropServices;

	public static class Util {
		/// <summary>
		/// A null array or an index past the end gives default; a negative index still throws.
		/// </summary>
		public static T GetValueOrDefault<T>(this T[] array, int index) => array?.Length > index ? array[index] : default;

		public static string ConcatOrNull(this string[] s) => s == null ? null : string.Concat(s);

		public static Dictionary<TKey, TValue> AddOrUpdate<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value) {
			dictionary[key] = value;
			return dictionary;
		}
		public static T With<T>(this T obj, Action<T> action) {
			action(obj);
			return obj;
		}

		/// <summary>
		/// Yields one line per public instance property. Properties whose type is not from the core
		/// runtime library and is not an enum are walked recursively, with a null one reported as
		/// "Name is NULL"; all others print as Type.Property: value.
		/// </summary>
		public static IEnumerable<string> GetPropertyInfo(object o, string parent = null) {
			var t = o.GetType();
			var props = t.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
			foreach (var prp in props) {
				if (prp.PropertyType.Module.ScopeName != "CommonLanguageRuntimeLibrary" && !prp.PropertyType.IsEnum) {
					var value = prp.GetValue(o);
					if (value == null) {
						var info = prp.Name + " is NULL";
						if (string.IsNullOrWhiteSpace(parent)) {
							yield return info;
						} else {
							yield return $"{parent}.{info}";
						}
					} else {
						// The nested call gets this type's name as parent, so a child line reads
						// Outer.Inner.Prop: value; deeper levels keep only their immediate
						// parent's name.
						foreach (var info in GetPropertyInfo(value, t.Name)) {
							yield return info;
						}
					}
				} else {
					object value;
					try {
						value = prp.GetValue(o);
					} catch (Exception e) {
						value = e.Message;
					}
					var stringValue = "";
					if (value != null) {
						// Strings are tested before IEnumerable, so a string is printed whole
						// instead of as one line per character.
						if (value is string) {
							stringValue = (string)value;
						} else if (value is System.Collections.IEnumerable) {
							var ieIndex = 0;
							foreach (var v in (System.Collections.IEnumerable)value) {
								stringValue += $"[{ieIndex}] {v ?? ""}\n";
								ieIndex++;
							}
						} else {
							stringValue = value.ToString();
						}
					}
					var info = $"{t.Name}.{prp.Name}: {stringValue}";
					if (string.IsNullOrWhiteSpace(parent)) {
						yield return info;
					} else {
						yield return $"{parent}.{info}";
					}
				}
			}
		}

		[Obsolete]
		public static object GetTargetObjectFromDelegate(Action<object, object> action) => ((System.Runtime.CompilerServices.Closure)action.Target).Constants[0];

		/// <summary>
		/// Sums the bytes from nStart to the end and keeps the low 16 bits, so bytes 0xFF and 0x02
		/// give 0x0101; a start at or past the end gives 0.
		/// </summary>
		public static ushort CalCRC(byte[] input, int nStart) {
			uint sum = 0;

			for (int nIdx = nStart; nIdx < input.Length; nIdx++) {
				sum += input[nIdx];
			}

			return (ushort)(sum % 0x10000);
		}

		/// <summary>
		/// The array is pinned so the garbage collector cannot move it while Marshal reads the
		/// first four bytes in machine byte order.
		/// </summary>
		public static uint Get32BitsValueFromByteArray(this byte[] arg) {
			GCHandle handle = GCHandle.Alloc(arg, GCHandleType.Pinned);
			uint value = (uint)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(uint));
			handle.Free();
			return value;
		}

		public static int Get32BitsSignedValueFromByteArray(this byte[] arg) {
			GCHandle handle = GCHandle.Alloc(arg, GCHandleType.Pinned);
			int value = (int)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(int));
			handle.Free();
			return value;
		}

		public static float GetFloatValueFromByteArray(this byte[] arg) {
			GCHandle handle = GCHandle.Alloc(arg, GCHandleType.Pinned);
			float value = (float)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(float));
			handle.Free();
			return value;
		}

		[StructLayout(LayoutKind.Explicit)]
		public struct ARG32 {
			[FieldOffset(0)]
			public byte data1;
			[FieldOffset(1)]
			public byte data2;
			[FieldOffset(2)]
			public byte data3;
			[FieldOffset(3)]
			public byte data4;
		}

		public static byte[] GetByteArrayFromValue(this object input) {
			byte[] arg = new byte[Marshal.SizeOf(input)];

			GCHandle handle = GCHandle.Alloc(arg, GCHandleType.Pinned);
			Marshal.StructureToPtr(input, handle.AddrOfPinnedObject(), true);
			handle.Free();

			return arg;
		}

		/// <summary>
		/// 光纖規定的時間格式 (不含時區):
		///     yyyy-MM-dd HH:mm:ss
		/// </summary>
		public static string DATETIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

		/// <summary>
		/// 光纖定義之時間(於硬體端會使用 UInt32_T 表示法)
		/// 數值以十進位 MMddHHmmss 表示，年份取目前年份；毫秒為 salt % 1000 減 500。
		/// </summary>
		/// <param name="unTime"></param>
		/// <param name="salt"></param>
		/// <returns></returns>
		public static DateTime GetDateTimeFromUInt32(UInt32 unTime, UInt32 salt = 0) {
			int nMonth = (int)(unTime / (100000000)); //月份，取時間數據(unsigned long 類型), 前2位，十進制除法取整
			int nDay = (int)((unTime % 100000000) / (1000000)); //天數，取時間數據(unsigned long 類型), 第3~4位, 十進制除法取整
			int nHour = (int)((unTime % 1000000) / 10000); //小時，取時間數據(unsigned long 類型), 第5~6位，十進制除法取整
			int nMinute = (int)((unTime % 10000) / 100); //分鐘，取時間數據(unsigned long 類型),第7~8位，十進制除法取整
			int nSecond = (int)(unTime % 100); //秒數，取時間數據(unsigned long 類型),第9~10位
			int nMillisecond = (int)(salt % 1000); //豪秒，取 salt 的最後3位

			try {
				// Splitting the cases keeps the constructor's millisecond argument non-negative;
				// below 500 the half second is taken off afterwards and may roll into the previous
				// second. Example: 305153259 with salt 1200 gives 15:32:58.700 on March 5 of the
				// current year, and salt 1700 gives 15:32:59.200.
				if (nMillisecond >= 500) {
					return new DateTime(DateTime.Now.Year, nMonth, nDay, nHour, nMinute, nSecond, nMillisecond - 500);
				} else {
					return new DateTime(DateTime.Now.Year, nMonth, nDay, nHour, nMinute, nSecond).AddSeconds(-0.5).AddMilliseconds(nMillisecond);
				}
			} catch (ArgumentOutOfRangeException e) {
				// Out-of-range fields, such as month 13 or 29 February in a non-leap current year,
				// are rethrown with the number and salt in the message.
				throw new ArgumentOutOfRangeException($"Cannot convert number {unTime} into a DateTime with salt={salt}.", e);
			}
		}

		/// <summary>
		/// 光纖定義之時間(於硬體端會使用 UInt32_T 表示法)
		/// 03-05 15:32:59 -> uint32_t: 305153259 (MMddHHmmss，不含年份與毫秒)
		/// </summary>
		/// <param name="dt"></param>
		/// <returns></returns>
		public static UInt32 GetUInt32FromDateTime(this DateTime dt) {
			// December 31 at 23:59:59 packs to 1231235959, which still fits in a UInt32.
			UInt32 strDateTime = 0;

			strDateTime += (UInt32)dt.Second;
			strDateTime += (UInt32)(dt.Minute * 100);
			strDateTime += (UInt32)(dt.Hour * 10000);
			strDateTime += (UInt32)(dt.Day * 1000000);
			strDateTime += (UInt32)(dt.Month * 100000000);

			return strDateTime;
		}

		/// <summary>
		/// Returns the top byte, so 0x05001234 gives 5.
		/// </summary>
		public static int GetSenderTypeFromSenderID(uint senderID) => (int)((senderID & 0xFF000000) >> 24);

		[StructLayout(LayoutKind.Explicit)]
		public struct IP_T {
			[FieldOffset(0)]
			public byte addr1;
			[FieldOffset(1)]
			public byte addr2;
			[FieldOffset(2)]
			public byte addr3;
			[FieldOffset(3)]
			public byte addr4;
		}

		/// <summary>
		/// Returns null unless there are exactly four dot-separated parts; byte.Parse throws on a
		/// part that is not a number from 0 to 255.
		/// </summary>
		public static byte[] GetByteArrayFromIPString(this string sIP) {
			string[] ipAddrEachSeg = sIP.Split('.');

			if (ipAddrEachSeg.Length != 4) return null;

			byte[] arg = new byte[4];

			arg[0] = byte.Parse(ipAddrEachSeg[0]);
			arg[1] = byte.Parse(ipAddrEachSeg[1]);
			arg[2] = byte.Parse(ipAddrEachSeg[2]);
			arg[3] = byte.Parse(ipAddrEachSeg[3]);

			return arg;
		}

		public static string GetIPStringFromByteArray(this byte[] arg) {
			if (arg.Length != 4) return "";
			return string.Format("{0}.{1}.{2}.{3}", arg[0], arg[1], arg[2], arg[3]);
		}

		/// <summary>
		/// Four-byte layout with Major at byte 0, Minor at byte 1 and Build as a 16-bit value at
		/// bytes 2 and 3.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		public struct VERSION_T {
			[FieldOffset(0)]
			public byte Major;
			[FieldOffset(1)]
			public byte Minor;
			[FieldOffset(2)]
			public ushort Build;
		}

		public static Version GetVersionFromVERSION_T(this VERSION_T version) => new Version(version.Major, version.Minor, version.Build);

		public static Version GetVersionFromByteArray(this byte[] input) {
			GCHandle handle = GCHandle.Alloc(input, GCHandleType.Pinned);
			VERSION_T version = (VERSION_T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(VERSION_T));
			handle.Free();

			return GetVersionFromVERSION_T(version);
		}

		/// <summary>
		/// The casts keep only the low bits, so a Major above 255 wraps and an undefined Build of
		/// -1 becomes 65535.
		/// </summary>
		public static byte[] GetByteArrayFromVersion(Version ver) {
			VERSION_T version;
			version.Major = (byte)ver.Major;
			version.Minor = (byte)ver.Minor;
			version.Build = (UInt16)ver.Build;

			byte[] output = new byte[4];
			GCHandle handle = GCHandle.Alloc(output, GCHandleType.Pinned);
			Marshal.StructureToPtr(version, handle.AddrOfPinnedObject(), true);
			handle.Free();

			return output;
		}
	}
}
