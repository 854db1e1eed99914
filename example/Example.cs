/*
 * Command-line sample: the first argument's first letter names the drive, the second names the
 * image file, and any third argument turns on scaling; any exception prints its message and
 * returns 1.
 */
using System;
using BraneNia.InstrumentDriver.RcmImageLoader;

class Example
{
	static int Main(string[] args)
	{
		RcmImageLoader Loader = new RcmImageLoader();
		char Drive = args[0][0];
		
		try
		{
			Loader.UseImageScaling = args.Length > 2;
			// Returning false means the progress handler never asks for an abort.
			Loader.ProgressEvent = delegate(int CurrentPosition, int TotalLength) { Console.WriteLine(CurrentPosition + " / " + TotalLength); return false; };
			Console.WriteLine("Image type : " + Loader.GetImageType(args[1]));
			Loader.DownloadImage(Drive, args[1]);
			foreach( object Message in Loader.GetDriverMessages() )
				Console.WriteLine(Message);
			// Steps through the metric enum by integer, from DriveSizeWin up to UsedSpace.
			for( DriveMetric DM = DriveMetric.DriveSizeWin; DM <= DriveMetric.UsedSpace; DM++ )
				Console.WriteLine(DM + " : " + Loader.GetDriveMetrics(Drive, DM));
		}
		catch( Exception e )
		{
			Console.WriteLine(e.Message);
			return 1;
		}
		return 0;
	}
}
