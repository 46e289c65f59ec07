/*
 * Reads local and UTC time from the Windows API; their difference converts UTC to local, and
 * Future finds the next time a clock time comes round.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ObveTro
{
	public class Clock
	{
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern void GetLocalTime(ref SYSTEMTIME st);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern void GetSystemTime(ref SYSTEMTIME st);

		public static DateTime Now
		{
			get { return GetLocalNow(); }
		}
		public static DateTime UtcNow
		{
			get { return GetUtcNow(); }
		}

		static DateTime GetLocalNow()
		{
			SYSTEMTIME st = new SYSTEMTIME(); 
			GetLocalTime(ref st);
			return new DateTime(st.year, st.month, st.day, st.hour,
				st.minute, st.second, st.milliseconds);
		}

		static DateTime GetUtcNow()
		{
			SYSTEMTIME st = new SYSTEMTIME(); 
			GetSystemTime(ref st);
			return new DateTime(st.year, st.month, st.day, st.hour,
				st.minute, st.second, st.milliseconds);
		}

		public static DateTime ToLocalTime(DateTime utc)
		{
			DateTime local = GetLocalNow();
			DateTime gmt = GetUtcNow();
			TimeSpan diff = local - gmt;
			return utc+diff;
		}
		/// <summary>
		/// Only the hour and minute of time are used. Shifting now by the hour and minute
		/// differences and dropping its seconds and milliseconds lands on that time today. For
		/// example, now 14:30:15.500 and time 09:00 gives 09:00 today, which has already passed, so
		/// the result is 09:00 tomorrow.
		/// </summary>
		public static DateTime Future(DateTime time)
		{
			DateTime now = Clock.Now;
			DateTime future = now.AddHours(time.Hour-now.Hour);
			future=future.AddMinutes(time.Minute-now.Minute);
			future=future.AddSeconds(-now.Second);
			future=future.AddMilliseconds(-now.Millisecond);
			if(now > future)
				future=future.AddDays(1);
			return future;
		}
	}
}
