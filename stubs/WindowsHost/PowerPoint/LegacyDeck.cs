/*
 * Stand-in for PowerPoint's reading of a legacy .ppt/.pot/.pps deck: it opens the compound file
 * through ole32's StgOpenStorage, reads the slide size and the slide count from the records of
 * its "PowerPoint Document" stream, and gives a presentation of that many blank slides of that
 * size. PowerPoint's converter is not rebuilt, so the slides' contents are not carried over.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace WindowsHost.PowerPoint {
  static class LegacyDeck {
    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    static extern int StgOpenStorage(string path, IntPtr priority, uint mode, IntPtr exclude, uint reserved, out IStorage storage);

    /// <summary>The first slots of IStorage, in Windows' order, up to the one called.</summary>
    [ComImport, Guid("0000000b-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IStorage {
      void CreateStream([MarshalAs(UnmanagedType.LPWStr)] string name, uint mode, uint reserved1, uint reserved2, out IStream stream);
      void OpenStream([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr reserved1, uint mode, uint reserved2, out IStream stream);
    }

    internal static Presentation Open(string path, Presentations owner) {
      IStorage storage;
      Marshal.ThrowExceptionForHR(StgOpenStorage(path, IntPtr.Zero, 0x10, IntPtr.Zero, 0, out storage));
      IStream stream;
      storage.OpenStream("PowerPoint Document", IntPtr.Zero, 0x10, 0, out stream);
      System.Runtime.InteropServices.ComTypes.STATSTG stat;
      stream.Stat(out stat, 1);
      byte[] bytes = new byte[stat.cbSize];
      IntPtr read = Marshal.AllocHGlobal(4);
      try { stream.Read(bytes, bytes.Length, read); if (Marshal.ReadInt32(read) != bytes.Length) throw new COMException("The document stream is truncated.", unchecked((int)0x80030005)); }
      finally { Marshal.FreeHGlobal(read); }

      // The last Document container (0x03E8) of the stream is the current one. Its DocumentAtom
      // (0x03E9) starts with the slide size in master units (1/576 inch); its SlideListWithText of
      // instance 0 (0x0FF0) holds one SlidePersistAtom (0x03F3) per slide.
      int document = -1;
      for (int offset = 0; offset + 8 <= bytes.Length; offset += 8 + BitConverter.ToInt32(bytes, offset + 4))
        if (BitConverter.ToUInt16(bytes, offset + 2) == 0x03E8) document = offset;
      if (document < 0) throw new COMException("The presentation has no document record.", unchecked((int)0x80004005));
      double width = 0, height = 0; int slides = 0;
      int end = document + 8 + BitConverter.ToInt32(bytes, document + 4);
      for (int offset = document + 8; offset + 8 <= end; offset += 8 + BitConverter.ToInt32(bytes, offset + 4)) {
        int type = BitConverter.ToUInt16(bytes, offset + 2), instance = BitConverter.ToUInt16(bytes, offset) >> 4;
        if (type == 0x03E9) { width = BitConverter.ToInt32(bytes, offset + 8) / 8.0; height = BitConverter.ToInt32(bytes, offset + 12) / 8.0; }
        if (type != 0x0FF0 || instance != 0) continue;
        int listEnd = offset + 8 + BitConverter.ToInt32(bytes, offset + 4);
        for (int child = offset + 8; child + 8 <= listEnd; child += 8 + BitConverter.ToInt32(bytes, child + 4))
          if (BitConverter.ToUInt16(bytes, child + 2) == 0x03F3) slides++;
      }
      Presentation presentation = Presentation.Blank(owner);
      presentation.PageSetup.SlideWidth = width;
      presentation.PageSetup.SlideHeight = height;
      for (int index = 1; index <= slides; index++) presentation.Slides.Add(index, 12);
      return presentation;
    }
  }
}
