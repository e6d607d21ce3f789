using System;
using System.IO;
using System.Runtime.Serialization;

namespace DataStorage.Permissions
{
  /// <summary>
  /// A Timestamp that is in UTC seconds.
  /// </summary>
  [DataContract]
  public struct TimeStamp : ISerializableData,
    IComparable<TimeStamp>
  {
    /// <summary>
    /// Converts ticks to seconds, since one tick is 100 ns and 10,000,000 ticks make 1 s.
    /// </summary>
    public const ulong DivisorOfTicks2Seconds = TimeSpan.TicksPerSecond;
    /// <summary>
    /// Start date of Unix time.
    /// </summary>
    private static readonly DateTime sUTCStartDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    #region serializable members
    [DataMember]
    private UInt64 mNumSeconds;
    #endregion

    public TimeStamp(UInt64 seconds)
    {
      mNumSeconds = seconds;
    }

    /// <summary>
    /// The field must be set before assign runs, because a struct constructor has to initialize
    /// every field before calling an instance method.
    /// </summary>
    public TimeStamp(DateTime dt)
    {
      mNumSeconds = 0UL;
      assign(dt);
    }

    public TimeStamp(TimeStamp other)
    {
      mNumSeconds = other.mNumSeconds;
    }

    /// <summary>
    /// A local time is converted to UTC first.
    /// </summary>
    public void assign(DateTime dt)
    {
      long ticks = dt.ToUniversalTime().Subtract(sUTCStartDate).Ticks;
      // Dates at or before the epoch clamp to 0, which also keeps the negative tick count from
      // being cast to ulong.
      if (ticks <= 0)
      {
        // Any date before our base probably indicates that the persistent store
        //  is empty.  Give them the culturally appropriate value for this case.
        mNumSeconds = 0UL;
        return;
      }
      // Integer division drops the sub-second part. For example, 1970-01-01 00:00:01.9 UTC is
      // 19,000,000 ticks, which gives 1 s.
      mNumSeconds = ((UInt64)(ticks) / (DivisorOfTicks2Seconds));
    }

    /// <summary>
    /// Current time.
    /// </summary>
    static public TimeStamp Now
    {
      get
      {
        return new TimeStamp(DateTime.Now);
      }
    }

    #region ToString
    public DateTime toDateTime()
    {

      // Casting to long and multiplying by TicksPerSecond overflows for very large second counts.
      TimeSpan ts = new TimeSpan((long)mNumSeconds * TimeSpan.TicksPerSecond);
      return sUTCStartDate.Add(ts);
    }

    public override string ToString()
    {
      return toDateTime().ToString();
    }
    #endregion

    #region Cast

    public UInt64 asUlong()
    {
      return mNumSeconds;
    }
    #endregion

    #region Serialization
    /// <summary>
    /// Serialize the TimeStamp to BinaryWriter.
    /// </summary>
    /// <param name="writer"></param>
    public void serialize(BinaryWriter writer)
    {
      // Write 8-byte unsigned integer as upper and lower halves
      UInt32 upper = (UInt32)((mNumSeconds & 0xFFFFFFFF00000000) >> 32);
      // The high 32 bits are written first, then the low 32 bits, each in BinaryWriter's
      // little-endian order. For example, 0x0000000100000002 is written as 1 followed by 2.
      UInt32 lower = (UInt32)(mNumSeconds & 0xFFFFFFFF);
      writer.Write(upper);
      writer.Write(lower);
    }


    /// <summary>
    /// Deserialize the TimeStamp from BinaryReader.
    /// </summary>
    /// <param name="reader"></param>
    public void deserialize(BinaryReader reader)
    {
      // Read 8-byte unsigned integer as upper and lower halves
      UInt32 upper = reader.ReadUInt32();
      UInt32 lower = reader.ReadUInt32();
      // Rebuilds the value in the same high-then-low order that serialize writes.
      mNumSeconds = ((UInt64)lower) | (((UInt64)upper) << 32);
    }
    #endregion

    #region Comparer (primary key is by mNumSeconds)
    public int CompareTo(TimeStamp other)
    {
      if (object.ReferenceEquals(other, null))
        return 1;
      if (mNumSeconds < other.mNumSeconds)
        return -1;
      if (mNumSeconds == other.mNumSeconds)
        return 0;
      return 1;
    }
    #endregion

    #region Equals

    public override bool Equals(object obj)
    {
      if (obj is TimeStamp)
      {
        TimeStamp other = (TimeStamp)obj;
        if (object.ReferenceEquals(other, null))
          return false;

        return mNumSeconds.Equals(other.mNumSeconds);
      }
      return false;
    }

    public override int GetHashCode()
    {
      // The hash uses only the low 32 bits, so values that differ by a multiple of 2^32 seconds
      // collide.
      return (int)(UInt32)mNumSeconds;
    }
    #endregion
  }

}
