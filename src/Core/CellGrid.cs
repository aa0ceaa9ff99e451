using System;
using System.IO;
using System.IO.Compression;

namespace Footpath.Core
{
  /// <summary>
  /// Per-cell trail wear for one 64 m zone, 65 x 65 cells, index i = z * 65 + x.
  /// Stored on the zone's ZDO as a version byte followed by a deflated payload.
  /// </summary>
  public sealed class CellGrid
  {
    public const int Size = 65;
    public const int Count = Size * Size;
    public const byte FormatVersion = 2;
    private const int DayShift = 2;
    /// <summary>
    /// Mask 12 is bits 2 and 3, which hold the day count.
    /// </summary>
    private const byte DayMask = 12;

    /// <summary>The time the wear was last decayed to, in milliseconds of network time.</summary>
    public long TimeMs;

    public readonly float[] Wear = new float[Count];
    public readonly byte[] Flags = new byte[Count];
    public readonly byte[] Painted = new byte[Count];
    public readonly byte[] Floor = new byte[Count];
    public readonly byte[] LastDay = new byte[Count];

    public float GetWear(int i) => Wear[i];

    public void SetWear(int i, float w)
    {
      Wear[i] = w < 0f ? 0f : w > 1f ? 1f : w;
    }

    public bool Has(int i, CellFlags flag) => (Flags[i] & (byte)flag) != 0;

    public void Set(int i, CellFlags flag, bool on)
    {
      if (on) Flags[i] |= (byte)flag;
      else Flags[i] &= (byte)~(byte)flag;
    }

    /// <summary>Earth days counted for cell i, two bits of the flags (0..3).</summary>
    public int DayCount(int i) => (Flags[i] & DayMask) >> DayShift;

    public void SetDayCount(int i, int n)
    {
      if (n < 0) n = 0;
      else if (n > 3) n = 3;
      // For example, n = 2 sets bit 3 and leaves the other flag bits as they are.
      Flags[i] = (byte)((Flags[i] & ~DayMask) | (n << DayShift));
    }

    public bool IsEmpty
    {
      get
      {
        for (int i = 0; i < Count; i++)
          if (Wear[i] != 0f || Flags[i] != 0 || Painted[i] != 0 || Floor[i] != 0 || LastDay[i] != 0) return false;
        return true;
      }
    }

    /// <summary>Decays every worn cell from TimeMs to nowMs; cells that were never a path lose their day count below 0.3 wear.</summary>
    public void DecayTo(long nowMs, double dayLengthSec)
    {
      double elapsedSec = (nowMs - TimeMs) / 1000.0;
      // If the clock moved back, wear is left unchanged, but TimeMs still moves to nowMs.
      if (elapsedSec > 0.0)
      {
        for (int i = 0; i < Count; i++)
        {
          if (Wear[i] == 0f) continue;
          bool wasPath = Has(i, CellFlags.WasPath);
          SetWear(i, WearModel.Decay(GetWear(i), elapsedSec, dayLengthSec, wasPath));
          if (!wasPath && Wear[i] < 0.3f && DayCount(i) != 0) SetDayCount(i, 0);
        }
      }
      TimeMs = nowMs;
    }

    public byte[] Serialize()
    {
      using (var ms = new MemoryStream())
      {
        ms.WriteByte(FormatVersion);
        using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, true))
        using (var writer = new BinaryWriter(deflate))
        {
          writer.Write(TimeMs);
          // Wear is stored in steps of 1/65535.
          for (int i = 0; i < Count; i++) writer.Write((ushort)Math.Round(Wear[i] * 65535f));
          writer.Write(Flags);
          writer.Write(Painted);
          writer.Write(Floor);
          writer.Write(LastDay);
        }
        // Read after the deflate stream is disposed, so its compressed tail has been flushed.
        // leaveOpen keeps ms usable.
        return ms.ToArray();
      }
    }

    /// <summary>An empty grid when the data is missing, of another version or damaged.</summary>
    public static CellGrid Deserialize(byte[] data)
    {
      var empty = new CellGrid();
      // Needs the version byte plus at least one payload byte.
      if (data == null || data.Length < 2 || data[0] != FormatVersion) return empty;
      try
      {
        using (var ms = new MemoryStream(data, 1, data.Length - 1))
        using (var deflate = new DeflateStream(ms, CompressionMode.Decompress))
        using (var reader = new BinaryReader(deflate))
        {
          var grid = new CellGrid { TimeMs = reader.ReadInt64() };
          for (int i = 0; i < Count; i++) grid.Wear[i] = reader.ReadUInt16() / 65535f;
          ReadExactly(reader, grid.Flags);
          ReadExactly(reader, grid.Painted);
          ReadExactly(reader, grid.Floor);
          ReadExactly(reader, grid.LastDay);
          return grid;
        }
      }
      catch (Exception e) when (e is EndOfStreamException || e is IOException || e is InvalidDataException)
      {
        return empty;
      }
    }

    private static void ReadExactly(BinaryReader reader, byte[] target)
    {
      byte[] bytes = reader.ReadBytes(target.Length);
      // ReadBytes returns fewer bytes at the end of the stream. The short read is turned into
      // EndOfStreamException, so a truncated blob yields an empty grid.
      if (bytes.Length != target.Length) throw new EndOfStreamException();
      Buffer.BlockCopy(bytes, 0, target, 0, bytes.Length);
    }
  }
}
