/*
 * Tracks first use, last use, days used, runs and extraCount in a 28-byte record read through
 * store.CD and written through store.PD. State loads lazily on first property access; the setters,
 * RegisterUse, Revert and Reset save at once. If the record cannot be read, or a stored time is
 * later than the clock, Expire raises every counter to 32767 and resets first use. RegisterUse
 * counts one run and, on a new calendar date, one day. Revert undoes what the last RegisterUse
 * counted.
 */
using System;

namespace A
{
	internal sealed class UsageTracker
	{
		internal GLF store;
		/// <summary>
		/// Never assigned, so it holds DateTime.MinValue. Because lastUse starts here, the first
		/// RegisterUse always counts a day.
		/// </summary>
		private static DateTime baseDate;

		private DateTime firstUse = DateTime.Now;

		private DateTime lastUse = baseDate;

		private int dayCount = 0;

		private int runCount = 0;

		private int extraCount = 0;

		private bool loaded = false;

		internal bool dayCounted = false;

		internal bool runCounted = false;

		/// <summary>
		/// -1 means not yet checked, 1 means rolled back and 0 means not; the check runs once per
		/// instance.
		/// </summary>
		internal int rollbackState = -1;

		public UsageTracker(GLF store)
		{
			this.store = store;
		}

		private void EnsureLoaded()
		{
			try
			{
				if (!this.loaded)
				{
					this.Load();
					this.loaded = true;
				}
			}
			catch (Exception ex)
			{
				IDU.D(ex, this);
				throw;
			}
		}

		internal DateTime FirstUse
		{
			get
			{
				try
				{
					this.EnsureLoaded();
					return this.firstUse;
				}
				catch (Exception ex)
				{
					IDU.D(ex, this);
					throw;
				}
			}
		}

		internal DateTime LastUse
		{
			get
			{
				try
				{
					this.EnsureLoaded();
					return this.lastUse;
				}
				catch (Exception ex)
				{
					IDU.D(ex, this);
					throw;
				}
			}
		}

		internal int DayCount
		{
			get
			{
				try
				{
					this.EnsureLoaded();
					return this.dayCount;
				}
				catch (Exception ex)
				{
					IDU.D(ex, this);
					throw;
				}
			}
			set
			{
				try
				{
					this.EnsureLoaded();
					this.dayCount = value;
					this.Save();
				}
				catch (Exception ex)
				{
					IDU.J(ex, this, value);
					throw;
				}
			}
		}

		internal int RunCount
		{
			get
			{
				try
				{
					this.EnsureLoaded();
					return this.runCount;
				}
				catch (Exception ex)
				{
					IDU.D(ex, this);
					throw;
				}
			}
			set
			{
				try
				{
					this.EnsureLoaded();
					this.runCount = value;
					this.Save();
				}
				catch (Exception ex)
				{
					IDU.J(ex, this, value);
					throw;
				}
			}
		}

		internal int DaysSinceFirstUse
		{
			get
			{
				TimeSpan timeSpan = default(TimeSpan);
				int result = default(int);
				DateTime dateTime = default(DateTime);
				try
				{
					this.EnsureLoaded();
					dateTime = DateTime.Now;
					DateTime date = dateTime.Date;
					dateTime = this.FirstUse;
					// Counts both ends inclusively: a first use today gives 1 and yesterday gives
					// 2. A first use in the future, or more than 32767 days back, gives 32767.
					timeSpan = date - dateTime.Date;
					result = 0;
					if (timeSpan.Days < 0 || timeSpan.Days > 32767)
					{
						result = 32767;
					}
					else
					{
						result = timeSpan.Days + 1;
					}
					return result;
				}
				catch (Exception ex)
				{
					IDU.C(ex, this, timeSpan, result, dateTime);
					throw;
				}
			}
			set
			{
				DateTime dateTime = default(DateTime);
				try
				{
					this.EnsureLoaded();
					dateTime = DateTime.Now;
					// This is the inverse of the getter only up to the +1: setting 0 puts first
					// use at now, which then reads back as 1.
					this.firstUse = dateTime.AddDays(-value);
					this.Save();
				}
				catch (Exception ex)
				{
					IDU.O(ex, this, value, dateTime);
					throw;
				}
			}
		}

		internal int ExtraCount
		{
			get
			{
				try
				{
					this.EnsureLoaded();
					return this.extraCount;
				}
				catch (Exception ex)
				{
					IDU.D(ex, this);
					throw;
				}
			}
			set
			{
				try
				{
					this.EnsureLoaded();
					this.extraCount = value;
					this.Save();
				}
				catch (Exception ex)
				{
					IDU.J(ex, this, value);
					throw;
				}
			}
		}

		public void Reset()
		{
			try
			{
				this.firstUse = DateTime.Now;
				this.lastUse = baseDate;
				this.dayCount = 0;
				this.runCount = 0;
				this.extraCount = 0;
				this.Save();
			}
			catch (Exception ex)
			{
				IDU.D(ex, this);
				throw;
			}
		}

		internal bool Save()
		{
			byte[] array = default(byte[]);
			try
			{
				array = this.Serialize();
				if (array != null)
				{
					this.store.PD(array);
				}
				return false;
			}
			catch (Exception ex)
			{
				IDU.J(ex, this, array);
				throw;
			}
		}

		/// <summary>
		/// Changes memory only; callers that need the change stored must save.
		/// </summary>
		private void Expire()
		{
			try
			{
				this.runCount = 32767;
				this.dayCount = 32767;
				this.extraCount = 32767;
				this.firstUse = baseDate;
			}
			catch (Exception ex)
			{
				IDU.D(ex, this);
				throw;
			}
		}

		internal void Load()
		{
			byte[] array = default(byte[]);
			try
			{
				// Set before anything else so the ClockRolledBack check below, which calls
				// EnsureLoaded, does not re-enter Load.
				this.loaded = true;
				array = null;
				try
				{
					array = this.store.CD();
				}
				catch
				{
					// An unreadable record expires the tracker before the exception passes on to
					// the caller.
					this.Expire();
					throw;
				}
				if (array != null)
				{
					this.Deserialize(array);
				}
				else
				{
					// When no record is stored yet, the fresh defaults are written as the first
					// record.
					this.Save();
				}
				if (this.ClockRolledBack)
				{
					this.Expire();
				}
			}
			catch (Exception ex)
			{
				IDU.J(ex, this, array);
				throw;
			}
		}

		internal void Revert()
		{
			try
			{
				if (this.dayCounted)
				{
					this.dayCounted = false;
					this.dayCount--;
					// Putting lastUse the day before firstUse makes the next RegisterUse on or
					// after the first-use date count a new day again.
					this.lastUse = this.firstUse.AddDays(-1.0);
				}
				if (this.runCounted)
				{
					this.runCounted = false;
					this.runCount--;
				}
				this.Save();
			}
			catch (Exception ex)
			{
				IDU.D(ex, this);
				throw;
			}
		}

		internal void RegisterUse()
		{
			DateTime dateTime = default(DateTime);
			try
			{
				if (!this.ClockRolledBack)
				{
					dateTime = DateTime.Now;
					// 32767 caps both counters. At the cap nothing is counted and the matching
					// flag stays false, so Revert will not lower the counter.
					if (this.runCount < 32767)
					{
						this.runCount++;
						this.runCounted = true;
					}
					if (dateTime.Date != this.lastUse.Date)
					{
						if (this.dayCount < 32767)
						{
							this.dayCounted = true;
							this.dayCount++;
						}
						// Updated even at the cap, so later runs on the same date still skip the
						// day count. For example, two runs on one date add 2 runs and 1 day.
						this.lastUse = dateTime;
					}
					this.Save();
				}
			}
			catch (Exception ex)
			{
				IDU.J(ex, this, dateTime);
				throw;
			}
		}

		internal bool ClockRolledBack
		{
			get
			{
				try
				{
					if (this.rollbackState == -1)
					{
						this.rollbackState = (this.DetectClockRollback() ? 1 : 0);
					}
					return this.rollbackState == 1;
				}
				catch (Exception ex)
				{
					IDU.D(ex, this);
					throw;
				}
			}
		}

		internal bool DetectClockRollback()
		{
			DateTime dateTime = default(DateTime);
			try
			{
				this.EnsureLoaded();
				// When store.RO is false, the times are not compared at all.
				if (!this.store.RO)
				{
					return false;
				}
				dateTime = DateTime.Now;
				if (this.firstUse > dateTime || this.lastUse > dateTime)
				{
					return true;
				}
				return false;
			}
			catch (Exception ex)
			{
				IDU.J(ex, this, dateTime);
				throw;
			}
		}

		private byte[] Serialize()
		{
			byte[] result = default(byte[]);
			int count = default(int);
			byte[] array = default(byte[]);
			try
			{
				// Layout: bytes 0–7 hold first use and 8–15 last use as file times, 16–19
				// dayCount, 20–23 runCount and 24–27 extraCount, all in BitConverter's machine
				// byte order.
				result = new byte[28];
				count = 0;
				array = BitConverter.GetBytes(this.firstUse.ToFileTime());
				array.CopyTo(result, count);
				count += 8;
				array = BitConverter.GetBytes(this.lastUse.ToFileTime());
				array.CopyTo(result, count);
				count += 8;
				array = BitConverter.GetBytes(this.dayCount);
				array.CopyTo(result, count);
				count += 4;
				array = BitConverter.GetBytes(this.runCount);
				array.CopyTo(result, count);
				count += 4;
				array = BitConverter.GetBytes(this.extraCount);
				array.CopyTo(result, count);
				count += 4;
				return result;
			}
			catch (Exception ex)
			{
				IDU.C(ex, this, result, count, array);
				throw;
			}
		}

		private void Deserialize(byte[] data)
		{
			int startIndex = default(int);
			long fileTime = default(long);
			try
			{
				startIndex = 0;
				// A record shorter than 28 bytes makes BitConverter throw; the catch reports it to
				// IDU.C and rethrows. FromFileTime returns local time, matching ToFileTime in
				// Serialize.
				fileTime = BitConverter.ToInt64(data, startIndex);
				this.firstUse = DateTime.FromFileTime(fileTime);
				startIndex += 8;
				fileTime = BitConverter.ToInt64(data, startIndex);
				this.lastUse = DateTime.FromFileTime(fileTime);
				startIndex += 8;
				this.dayCount = BitConverter.ToInt32(data, startIndex);
				startIndex += 4;
				this.runCount = BitConverter.ToInt32(data, startIndex);
				startIndex += 4;
				this.extraCount = BitConverter.ToInt32(data, startIndex);
				startIndex += 4;
			}
			catch (Exception ex)
			{
				IDU.C(ex, this, data, startIndex, fileTime);
				throw;
			}
		}
	}
}
