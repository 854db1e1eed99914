/*
 * xUnit tests that exercise RcmImageLoader against a plain file, building FAT images with mkfs.fat
 * and mcopy and checking them with fsck.fat. They cover padded raw writes, MBR images, scaling,
 * progress aborts, drive metrics, formatting, refused inputs and COM registration.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;
using BraneNia.InstrumentDriver.RcmImageLoader;

// In a fresh folder for each test, the file \\.\E: stands in for drive E
public class Tests
{
	const string E = @"\\.\E:";
	RcmImageLoader Loader = new RcmImageLoader();
	
	public Tests()
	{
		Environment.CurrentDirectory = Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName;
		Directory.CreateDirectory(@"E:\");
	}
	
	/// <summary>
	/// Reading all output before waiting keeps the child from blocking on a full pipe; any non-zero
	/// exit fails the test.
	/// </summary>
	static string Run(string File, string Args)
	{
		Process P = Process.Start(new ProcessStartInfo(File, Args) { UseShellExecute = false, RedirectStandardOutput = true });
		string Output = P.StandardOutput.ReadToEnd();
		P.WaitForExit();
		Assert.Equal(0, P.ExitCode);
		return Output;
	}
	
	static void Drive(int Size)
	{
		File.WriteAllBytes(E, new byte[Size]);
	}
	
	static string Fsck()
	{
		// -n checks the drive file without changing it; tests read file and cluster counts from
		// its output.
		return Run("fsck.fat", "-n '" + E + "'");
	}
	
	// FAT12, with a file of three 2 KB clusters
	static string Image(int Kb)
	{
		File.WriteAllText("file", new string('x', 5000));
		// Removed first because a single test may build more than one image in the same folder.
		File.Delete("img");
		Run("mkfs.fat", "-C img " + Kb);
		Run("mcopy", "-i img file ::");
		return "img";
	}
	
	[Fact]
	public void WritesB01ImageAndBinaryInWholeSectors()
	{
		Drive(1024);
		Loader.WriteBinary('E', Array.ConvertAll(new byte[1024], b => (byte)9));
		File.WriteAllBytes("a.b01", new byte[] { 7 });
		Loader.DownloadImage('E', "a.b01");
		byte[] Bytes = File.ReadAllBytes(E);
		// The one-byte B01 is zero-padded to 512 bytes, leaving the binary's 9s from byte 512 on.
		Assert.Equal(new byte[] { 7, 0, 9 }, new[] { Bytes[0], Bytes[511], Bytes[512] });
		// Index 1 is the B01 message, after the binary one; reading also drains the list.
		Assert.Contains("a.b01 : 1 bytes", (string)Loader.GetDriverMessages()[1]);
		Assert.Empty(Loader.GetDriverMessages());
	}
	
	[Fact]
	public void DownloadsVolumeOfMbrImageToDriveStart()
	{
		byte[] Bytes = new byte[512 + (1 << 20)];
		// Partition type 1 and start sector 1 place the volume at byte 512, right after this MBR.
		Bytes[450] = Bytes[454] = 1;
		Bytes[510] = 0x55;
		Bytes[511] = 0xAA;
		File.ReadAllBytes(Image(1024)).CopyTo(Bytes, 512);
		File.WriteAllBytes("mbr", Bytes);
		Assert.Equal(ImageType.DataImageWithMBR, Loader.GetImageType("mbr"));
		Drive(1 << 20);
		Loader.DownloadImage('E', "mbr");
		Assert.Equal(File.ReadAllBytes("img"), File.ReadAllBytes(E));
	}
	
	[Fact]
	public void ScalesVolumeToSmallerAndLargerDrive()
	{
		Loader.UseImageScaling = true;
		Drive(1 << 20);
		Loader.DownloadImage('E', Image(8192));
		// The copy stops after the three used clusters, and the volume is resized to the 1 MB
		// drive.
		Assert.Contains("1 files, 3/", Fsck());
		Run("mkfs.fat", "-F 16 -s 1 -C f16 4096");
		// This FAT16 volume keeps at least 4085 one-sector clusters, over 2 MB, so even scaled it
		// cannot fit 1 MB.
		Assert.Throws<Exception>(() => Loader.DownloadImage('E', "f16"));
		Drive(8 << 20);
		Loader.DownloadImage('E', Image(2048));
		Assert.Contains("1 files, 3/", Fsck());
		// On the 8 MB drive the 2 MB volume grows toward what its FAT can address.
		Assert.True(Loader.GetDriveMetrics('E', DriveMetric.DriveSizeFAT) > 2 << 20);
	}
	
	[Fact]
	public void ReportsProgressAndAbortsOnRequest()
	{
		int Last = 0;
		Loader.ProgressEvent = delegate(int CurrentPosition, int TotalLength) { Last = CurrentPosition; return CurrentPosition > TotalLength / 3; };
		Drive(3 << 20);
		Assert.Throws<Exception>(() => Loader.DownloadImage('E', Image(3072)));
		// The 3 MB image is written in 1 MB chunks; the callback first exceeds a third of the
		// total at 2 MB and aborts there.
		Assert.Equal(2 << 20, Last);
	}
	
	[Fact]
	public void MeasuresFatVolumeOnDrive()
	{
		Drive(2 << 20);
		Loader.DownloadImage('E', Image(2048));
		long Free = Loader.GetDriveMetrics('E', DriveMetric.FreeSpace);
		Assert.Equal(3 * 2048, Loader.GetDriveMetrics('E', DriveMetric.UsedSpace));
		// fsck's cluster total equals the free clusters plus the three used ones.
		Assert.Contains(" 3/" + (Free / 2048 + 3) + " clusters", Fsck());
		Assert.Throws<Exception>(() => Loader.GetDriveMetrics('E', DriveMetric.Undefined));
	}
	
	[Fact]
	public void FormatsDriveThroughFormatCommand()
	{
		Drive(64 << 20);
		Loader.WindowsFormatRemovableDrive('E', FileSystem.FAT32, true, "MY DATA");
		Fsck();
		// Offset 71 holds the volume label in a FAT32 boot sector.
		Assert.Equal("MY DATA", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(E), 71, 7));
		Assert.Throws<Exception>(() => Loader.WindowsFormatRemovableDrive('E', FileSystem.Undefined, true, "DATA"));
	}
	
	[Fact]
	public void RefusesWhatItCannotDo()
	{
		Drive(1 << 20);
		// The drive file has neither a .B01 extension nor a FAT volume.
		Assert.Contains("Unknown image type", Assert.Throws<Exception>(() => Loader.DownloadImage('E', E)).Message);
		// Without scaling, the whole 8 MB volume is measured.
		Assert.Contains("8388608 bytes do not fit drive \"E\" of 1048576", Assert.Throws<Exception>(() => Loader.DownloadImage('E', Image(8192))).Message);
		Assert.Throws<Exception>(() => Loader.GetDriveMetrics('E', DriveMetric.FreeSpace));
		Assert.True(Loader.GetDriveReady('E'));
		Assert.False(Loader.GetDriveReady('Q'));
	}
	
	[Fact]
	public void RegistersAndUnregistersComClass()
	{
		RcmImageLoader.RegisterFunction(null);
		Assert.Equal("{9E5BE73B-72D2-4edd-8D59-3358C04D726B}", Registry.ClassesRoot.OpenSubKey(@"BraneNia.RcmImageLoader\CLSID").GetValue(null));
		RcmImageLoader.UnregisterFunction(null);
		Assert.Null(Registry.ClassesRoot.OpenSubKey("BraneNia.RcmImageLoader"));
	}
}
