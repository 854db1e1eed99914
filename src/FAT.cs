/*
 * Copies disk images raw onto a drive and reads FAT geometry from boot sectors. FindVolume finds
 * the boot sector, ReadVolume validates it, Volume derives the layout, and ScanFAT walks the first
 * FAT for used clusters. GetContentsLength turns that into a byte count, WriteToDrive writes it in
 * padded 1 MB chunks with progress callbacks, and DownloadDataImage, when scaling is on, then
 * resizes the volume in the drive's boot sector. Each finished write adds a message that
 * GetDriverMessages drains.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace BraneNia.InstrumentDriver.RcmImageLoader
{
	#region FAT
	internal class FAT
	{
		private const int SectorSize = 512;
		private const int ChunkSize = 1024 * 1024;
		
		private bool m_UseImageScaling = false;
		private ArrayList m_Messages = new ArrayList();
		public event FATProgressEventHandler ProgressEvent;
		
		/// <summary>
		/// Offset is the volume's byte position in the stream; FATStart, DataStart and TotalSectors
		/// count sectors from the volume's own start.
		/// </summary>
		private class Volume
		{
			public long Offset, BytesPerSector, SectorsPerCluster, FATStart, SectorsPerFAT, TotalSectors, DataStart, Clusters;
			public int Bits;
			
			public Volume(byte[] PBR, long Offset)
			{
				this.Offset = Offset;
				// Standard boot-sector fields: 11 bytes per sector, 13 sectors per cluster, 14
				// reserved sectors, 16 FAT count, 17 root entries, 19 or 32 total sectors, 22 or
				// 36 sectors per FAT.
				BytesPerSector = BitConverter.ToUInt16(PBR, 11);
				SectorsPerCluster = PBR[13];
				FATStart = BitConverter.ToUInt16(PBR, 14);
				TotalSectors = BitConverter.ToUInt16(PBR, 19);
				if( TotalSectors == 0 ) TotalSectors = BitConverter.ToUInt32(PBR, 32);
				SectorsPerFAT = BitConverter.ToUInt16(PBR, 22);
				if( SectorsPerFAT == 0 ) SectorsPerFAT = BitConverter.ToUInt32(PBR, 36);
				// The data area follows the reserved sectors, every FAT copy and the root
				// directory rounded up to whole sectors; 224 root entries of 32 bytes at 512 bytes
				// per sector take 14 sectors.
				DataStart = FATStart + PBR[16] * SectorsPerFAT + (BitConverter.ToUInt16(PBR, 17) * 32 + BytesPerSector - 1) / BytesPerSector;
				Clusters = (TotalSectors - DataStart) / SectorsPerCluster;
				// The FAT type follows from the cluster count alone: under 4085 is FAT12, under
				// 65525 FAT16, otherwise FAT32.
				Bits = Clusters < 4085 ? 12 : Clusters < 65525 ? 16 : 32;
			}
		}
		
		#region Help Functions
		/// <summary>
		/// Bytes that a short read leaves unfilled stay zero.
		/// </summary>
		private static byte[] ReadSector(Stream S, long Offset)
		{
			byte[] Sector = new byte[SectorSize];
			S.Position = Offset;
			S.Read(Sector, 0, SectorSize);
			return Sector;
		}
		
		private static Volume ReadVolume(Stream S, long Offset)
		{
			byte[] PBR = ReadSector(S, Offset);
			int BPS = BitConverter.ToUInt16(PBR, 11);
			
			// The zero checks keep Volume from dividing by zero; a layout that yields no clusters
			// is rejected after construction.
			if( (PBR[0] != 0xEB && PBR[0] != 0xE9) || BitConverter.ToUInt16(PBR, 510) != 0xAA55 || BPS == 0 || BPS % SectorSize != 0 ||
				PBR[13] == 0 || BitConverter.ToUInt16(PBR, 14) == 0 || PBR[16] == 0 )
				return null;
			Volume V = new Volume(PBR, Offset);
			return V.SectorsPerFAT > 0 && V.Clusters > 0 ? V : null;
		}
		
		// At sector 0, or at the MBR's first partition
		private static Volume FindVolume(Stream S)
		{
			Volume V = ReadVolume(S, 0);
			byte[] MBR = ReadSector(S, 0);
			
			// Byte 450 is the first partition entry's type and 454 its start sector, scaled by
			// 512; a start sector of 1 gives offset 512.
			return V != null || BitConverter.ToUInt16(MBR, 510) != 0xAA55 || MBR[450] == 0 ? V : ReadVolume(S, BitConverter.ToUInt32(MBR, 454) * SectorSize);
		}
		
		// Returns the last used cluster; Used counts the non-zero FAT entries
		private static long ScanFAT(Stream S, Volume V, out long Used)
		{
			// Four spare bytes keep the 32-bit read of the last entry inside the array.
			byte[] Table = new byte[V.SectorsPerFAT * V.BytesPerSector + 4];
			long Last = 0;
			
			S.Position = V.Offset + V.FATStart * V.BytesPerSector;
			S.Read(Table, 0, Table.Length - 4);
			Used = 0;
			// Entries start at cluster 2 and sit at bit Cluster*Bits; for FAT12, cluster 3 is byte
			// 4 shifted right by 4 and masked to 12 bits, while FAT32 keeps 28 bits.
			for( long Cluster = 2; Cluster < V.Clusters + 2; Cluster++ )
				if( (BitConverter.ToUInt32(Table, (int)(Cluster * V.Bits / 8)) >> (int)(Cluster * V.Bits % 8) & (1L << Math.Min(V.Bits, 28)) - 1) != 0 )
				{
					Used++;
					Last = Cluster;
				}
			return Last;
		}
		
		private long GetContentsLength(Stream S, Volume V)
		{
			long Used, Sectors = V.TotalSectors;
			
			if( m_UseImageScaling )
				Sectors = V.DataStart + Math.Max(ScanFAT(S, V, out Used) - 1, V.Bits == 12 ? 0 : V.Bits == 16 ? 4085 : 65525) * V.SectorsPerCluster;
			return Sectors * V.BytesPerSector;
		}
		
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern SafeFileHandle CreateFile(string FileName, uint Access, uint Share, IntPtr Security, uint Creation, uint Flags, IntPtr Template);
		
		// On Unix the file \\.\X: in the working folder stands in for the drive
		private static FileStream OpenDrive(char Drive)
		{
			if( Environment.OSVersion.Platform == PlatformID.Unix )
				return new FileStream(@"\\.\" + Drive + ":", FileMode.Open);
			// 0xC0000000 requests read and write access, 3 shares reads and writes, and creation
			// mode 3 opens only an existing device.
			SafeFileHandle Handle = CreateFile(@"\\.\" + Drive + ":", 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
			if( Handle.IsInvalid )
				throw new Exception("OpenDrive : Error " + Marshal.GetLastWin32Error());
			return new FileStream(Handle, FileAccess.ReadWrite);
		}
		
		private static long GetDriveSize(char Drive)
		{
			if( Environment.OSVersion.Platform == PlatformID.Unix )
				return new FileInfo(@"\\.\" + Drive + ":").Length;
			return new DriveInfo(Drive.ToString()).TotalSize;
		}
		
		private void WriteToDrive(char Drive, Stream Source, long Length, string What)
		{
			byte[] Buffer = new byte[ChunkSize];
			// Rounds up to whole sectors, so a 1-byte source writes 512 bytes.
			long Total = (Length + SectorSize - 1) / SectorSize * SectorSize;
			
			using( FileStream D = OpenDrive(Drive) )
				for( long Position = 0; Position < Total; Position += ChunkSize )
				{
					int Count = (int)Math.Min(ChunkSize, Total - Position);
					
					// Clearing first turns the tail past Length into zero padding.
					Array.Clear(Buffer, 0, Count);
					Source.Read(Buffer, 0, (int)Math.Min(Count, Length - Position));
					D.Write(Buffer, 0, Count);
					// The handler receives the bytes written so far and the padded total;
					// returning true stops after that chunk, and no message is added.
					if( ProgressEvent != null && ProgressEvent((int)(Position + Count), (int)Total) )
						throw new Exception("WriteToDrive : Aborted");
				}
			m_Messages.Add(What + " : " + Length + " bytes written to drive " + Drive);
		}
		#endregion
		
		#region Members
		public bool UseImageScaling
		{
			get
			{
				return m_UseImageScaling;
			}
			set
			{
				m_UseImageScaling = value;
			}
		}
		
		public ImageType GetImageType(string ImgFileName)
		{
			if( Path.GetExtension(ImgFileName).ToUpper() == ".B01" )
				return ImageType.B01Image;
			using( FileStream S = File.OpenRead(ImgFileName) )
			{
				Volume V = FindVolume(S);
				
				// .B01 files are typed by extension alone, other files by where their FAT volume
				// was found.
				return V == null ? ImageType.Undefined : V.Offset == 0 ? ImageType.DataImageWithPBR : ImageType.DataImageWithMBR;
			}
		}
		
		public void CheckIfImageContentsFitsDriveSize(char Drive, string ImgFileName)
		{
			long Length = new FileInfo(ImgFileName).Length, Size = GetDriveSize(Drive);
			
			// Types ordered after B01Image are measured by their volume contents, which excludes
			// bytes before the volume.
			if( GetImageType(ImgFileName) > ImageType.B01Image )
				using( FileStream S = File.OpenRead(ImgFileName) )
					Length = GetContentsLength(S, FindVolume(S));
			if( Length > Size )
				throw new Exception("CheckIfImageContentsFitsDriveSize : " + Length + " bytes do not fit drive \"" + Drive + "\" of " + Size + " bytes");
		}
		
		public void DownloadB01Image(char Drive, string ImgFileName)
		{
			using( FileStream S = File.OpenRead(ImgFileName) )
				WriteToDrive(Drive, S, S.Length, "B01 image " + ImgFileName);
		}
		
		public void DownloadDataImage(char Drive, string ImgFileName)
		{
			using( FileStream S = File.OpenRead(ImgFileName) )
			{
				Volume V = FindVolume(S);
				
				if( V == null )
					throw new Exception("DownloadDataImage : No FAT volume");
				long Length = GetContentsLength(S, V);
				
				// Starting at the volume skips any MBR, so the drive receives the volume at byte
				// 0.
				S.Position = V.Offset;
				WriteToDrive(Drive, S, Length, "Data image " + ImgFileName);
				if( !m_UseImageScaling )
					return;
				
				// Fit the volume to the drive, as its FAT and FAT type allow
				long Room = Math.Min(V.SectorsPerFAT * V.BytesPerSector * 8 / V.Bits - 2, V.Bits == 12 ? 4084 : V.Bits == 16 ? 65524 : 0x0FFFFFF4);
				long Total = Math.Min(GetDriveSize(Drive) / V.BytesPerSector, V.DataStart + Room * V.SectorsPerCluster);
				
				using( FileStream D = OpenDrive(Drive) )
				{
					byte[] PBR = ReadSector(D, 0);
					
					// Clearing the 16-bit total makes the 32-bit total at offset 32 the one that
					// counts.
					PBR[19] = PBR[20] = 0;
					BitConverter.GetBytes((uint)Total).CopyTo(PBR, 32);
					D.Position = 0;
					D.Write(PBR, 0, SectorSize);
					if( V.Bits < 32 )
						return;
					
					// FAT32: the backup boot sector, no free count in FSInfo
					long Info = PBR[48] * V.BytesPerSector;
					
					D.Position = PBR[50] * V.BytesPerSector;
					D.Write(PBR, 0, SectorSize);
					PBR = ReadSector(D, Info);
					// Offset 48 names the FSInfo sector and 50 the backup boot sector; 0xFFFFFFFF
					// marks the free count as unknown.
					BitConverter.GetBytes(-1).CopyTo(PBR, 488);
					D.Position = Info;
					D.Write(PBR, 0, SectorSize);
				}
			}
		}
		
		public void WriteBinary(char Drive, byte[] Data)
		{
			WriteToDrive(Drive, new MemoryStream(Data), Data.Length, "Binary data");
		}
		
		public long GetDriveMetrics(char Drive, DriveMetric DM)
		{
			if( DM == DriveMetric.DriveSizeWin )
				return GetDriveSize(Drive);
			using( FileStream D = OpenDrive(Drive) )
			{
				// Only sector 0 is read, so a volume behind an MBR is not found.
				Volume V = ReadVolume(D, 0);
				long Used;
				
				if( V == null )
					throw new Exception("GetDriveMetrics : No FAT volume");
				ScanFAT(D, V, out Used);
				if( DM == DriveMetric.DriveSizeFAT )
					return V.TotalSectors * V.BytesPerSector;
				// Free space is the clusters whose entry is zero.
				if( DM == DriveMetric.FreeSpace )
					Used = V.Clusters - Used;
				else if( DM != DriveMetric.UsedSpace )
					throw new Exception("GetDriveMetrics : Undefined drive metric");
				return Used * V.SectorsPerCluster * V.BytesPerSector;
			}
		}
		
		public object[] GetDriverMessages()
		{
			// Draining the list returns each message only once.
			object[] Messages = m_Messages.ToArray();
			
			m_Messages.Clear();
			return Messages;
		}
		#endregion
	}
	#endregion
}
