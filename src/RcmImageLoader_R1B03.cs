/*
 * Exposes an image loader to COM. RcmImageLoader implements IImageLoader and hands each download,
 * binary write, image-type check and drive-metric call to one FAT instance that it creates in its
 * constructor. Progress from that FAT instance passes through ProgressHandler to whatever
 * DelegateProgress the caller set through ProgressEvent. Most public methods lock the instance
 * itself, so calls from several threads run one at a time. DownloadImage re-enters that lock
 * through GetImageType and the specific download methods, which Monitor allows on the same thread.
 * RegisterFunction and UnregisterFunction add and remove the version-independent ProgId keys
 * during COM registration.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO; // To Get the class "Directory"
using System.Diagnostics;
using Microsoft.Win32;

namespace BraneNia.InstrumentDriver.RcmImageLoader
{
	#region Interface Definitions
	#region IImageLoader
	[ComVisible(true), Guid("85B38946-E860-40cd-8BE2-02593A2D0B7C")]
	public interface IImageLoader
	{
		void DownloadImage(char ToDrive, string ImgFileName);
		void DownloadB01Image(char ToDrive, string ImgFileName);
		void DownloadDataImage(char ToDrive, string ImgFileName);
		ImageType GetImageType(string ImgFileName);
		object[] GetDriverMessages();
		bool GetDriveReady(char Drive);
		void WriteBinary(char ToDrive, byte[] Data);
		bool UseImageScaling { get; set; }
		long GetDriveMetrics( char ToDrive, DriveMetric DM );
		void WindowsFormatRemovableDrive( char ToDrive, FileSystem FS, bool QuickFormat, string Label );
	}
    #endregion

	#region _IImageLoader
	/// <summary>
	/// Declared as dispatch-only, so late-bound clients reach Progress through dispatch ID 1 rather
	/// than through a vtable.
	/// </summary>
	[ComVisible(true), Guid("0177C2A7-703A-473a-957E-4808F3ED443F"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _IImageLoader
    {
        [DispId(1)]
        bool Progress(int CurrentPosition, int TotalLength);
    }
    #endregion
	#endregion
	
	#region Delegates Definitions
	public delegate bool DelegateProgress( int CurrentPosition, int TotalLength );
	/// <summary>
	/// Has the same signature as DelegateProgress; ProgressHandler bridges the FAT event of this
	/// type to the caller's DelegateProgress.
	/// </summary>
	public delegate bool FATProgressEventHandler(int CurrentPosition, int TotalLength);
	#endregion
	
	#region Enums
	
	#region ImageType
	[ComVisible(true), Guid("67E84FBC-2283-4adb-813A-716080587F07")]
	public enum ImageType
	{
		/// <summary>
		/// DownloadImage throws for Undefined and for any value other than the three image kinds
		/// below.
		/// </summary>
		Undefined			= -1,
		B01Image			= 0,
		DataImageWithMBR	= 1,
		DataImageWithPBR	= 2
	}
	#endregion
	
	#region DriveMetric
	[ComVisible(true), Guid("D8EDDE40-ED62-414d-8497-3E380222EFCF")]
	public enum DriveMetric
	{
		Undefined		= -1,
		DriveSizeWin	= 0,
		DriveSizeFAT	= 1,
		FreeSpace		= 2,
		UsedSpace		= 3
	}
	#endregion

	#region FileSystem
	[ComVisible(true), Guid("21DDF482-87FF-4dee-9F95-28FC02CD2386")]
	public enum FileSystem
	{
		Undefined	= -1,
		FAT			= 0,
		FAT32		= 1,
		NTFS		= 2
	}
	#endregion
	#endregion
	
	#region Class Definitions
	#region RcmImageLoader

	[ComVisible(true)]
	[Guid(RcmImageLoader.CLSID)]
	[ProgId( RcmImageLoader.ProgId )]
	[ClassInterface(ClassInterfaceType.None)]
	[Description("Image downloader")]
	public class RcmImageLoader : IImageLoader, IDisposable
	{
		/// <summary>
		/// Used both in the Guid attribute and in the registry keys written below, so changing it
		/// changes the COM identity in both places.
		/// </summary>
		internal const string CLSID = "9E5BE73B-72D2-4edd-8D59-3358C04D726B";
        internal const string CurrentVersion = "R1B03";
		internal const string VersionIndependentProgID = "BraneNia.RcmImageLoader";
		/// <summary>
		/// With the constants above this gives "BraneNia.RcmImageLoader.R1B03".
		/// </summary>
		internal const string ProgId = VersionIndependentProgID + "." + CurrentVersion;
		
		private bool disposed = false;
		private FAT m_FAT = null;
		/// <summary>
		/// Held as an event but assigned whole through the ProgressEvent setter, so each assignment
		/// replaces the previous handler instead of adding to it.
		/// </summary>
		private event DelegateProgress m_Progress;
		
		public RcmImageLoader()
		{
			m_FAT = new FAT();
			
			m_FAT.ProgressEvent += new FATProgressEventHandler(ProgressHandler);
		}
		
		~RcmImageLoader()
		{
			// Removing a newly built delegate works because delegates compare equal when target
			// and method match.
			m_FAT.ProgressEvent -= new FATProgressEventHandler(ProgressHandler);
			
			Dispose(false);
		}
		/// <summary>
		/// Only sets the disposed flag; the disposing argument does not change what it does.
		/// </summary>
		private void Dispose(bool disposing)
		{
			// Check to see if Dispose has already been called.
			if( !disposed )
			{
				disposed = true;
			}
		}
		
		public void Dispose()
		{
			Dispose(true);
		}
		
		#region RegsiterUnregister function
		[ComRegisterFunction]
		public static void RegisterFunction(Type t)
		{
			try
			{
				// Open HKCR\rcmImageLoader\CLSID key and associate a default
				// value and the actual version of this COM component.
				RegistryKey regKey = Registry.ClassesRoot;
				
                RegistryKey regKeyProgId = regKey.CreateSubKey(VersionIndependentProgID);
				regKeyProgId.SetValue(null, "rcmImageLoader Class");
                regKeyProgId.Close();
                
                // The CLSID value is written inside braces, the form COM expects in a registry
                // value.
                RegistryKey regKeyCLSID = regKey.CreateSubKey(VersionIndependentProgID + @"\CLSID");
                regKeyCLSID.SetValue(null, "{" + CLSID + "}");
                regKeyCLSID.Close();
                
				RegistryKey regKeyCurVer = regKey.CreateSubKey(VersionIndependentProgID + @"\CurrentVersion");
				regKeyCurVer.SetValue(null, CurrentVersion);
				regKeyCurVer.Close();
				
				// Links the CLSID back to the version-independent ProgId.
				RegistryKey regKeyPerCLSID = regKey.CreateSubKey(@"CLSID\" + CLSID + @"\VersionIndependentProgID");
				regKeyPerCLSID.SetValue(null, VersionIndependentProgID);
				regKeyPerCLSID.Close();
			}
			catch(Exception e)
			{
				// Shows exceptions that occured during the creation of the Key
				MessageBox.Show("Exception occured while trying to register rcmImageLoader: " + e.Message, "Registration Error");
				// Returns instead of rethrowing, so registration reports the problem only through
				// the message box.
				return;
			}
		}
		
		[ComUnregisterFunction]
		public static void UnregisterFunction(Type t)
		{
			try
			{
				RegistryKey regKey = Registry.ClassesRoot;
				
				try
				{
					// Both deletes share one try, so if the first throws (for example because the
					// key is missing) the second is skipped and the error is swallowed.
					regKey.DeleteSubKeyTree(VersionIndependentProgID);
					regKey.DeleteSubKeyTree(@"CLSID\" + CLSID);
				}
				catch(Exception)
				{
				}
				finally
				{
					regKey.Close();
				}
			}
			catch(Exception e)
			{
				// Shows exceptions that occured during the deltion of the Key
				MessageBox.Show("Exception occured while trying to unregister RcmGDFSSupport : " + e.Message, "UnRegistration Error");
				return;
			}
		}
		
		#endregion
		
		#region Help Functions
		
		/// <summary>
		/// Returns the caller's answer unchanged, or false when no handler has been set.
		/// </summary>
		private bool ProgressHandler( int CurrentPosition, int TotalLength )
		{
			if( m_Progress != null )
			{
				return m_Progress( CurrentPosition, TotalLength );
			}
			return false;
		}
		
		private void CheckIfImageContentsFitsDriveSize( char Drive, string ImgFileName )
		{
			m_FAT.CheckIfImageContentsFitsDriveSize(Drive, ImgFileName);
		}
		
		#endregion
		
		#region IImageLoader Members
		public void DownloadImage(char ToDrive, string ImgFileName)
		{
			Monitor.Enter( this );
			
			try
			{
				// Runs before the type check, so any exception it throws stops the call before a
				// download starts.
				CheckIfImageContentsFitsDriveSize(ToDrive, ImgFileName);
				
				// B01 images go to DownloadB01Image, MBR and PBR data images go to
				// DownloadDataImage, and anything else throws.
				switch( GetImageType( ImgFileName ) )
				{
					case ImageType.B01Image:
						DownloadB01Image(ToDrive, ImgFileName);
						break;
					
					case ImageType.DataImageWithMBR:
					case ImageType.DataImageWithPBR:
						DownloadDataImage(ToDrive, ImgFileName);
						break;
					
					default:
						throw new Exception( "DownloadImage : Unknown image type" );
				}
			}
			finally
			{
				Monitor.Exit( this );
			}
		}
		
		public void DownloadB01Image(char ToDrive, string ImgFileName)
		{
			Monitor.Enter( this );
			
			try
			{
				m_FAT.DownloadB01Image(ToDrive, ImgFileName);
			}
			finally
			{
				Monitor.Exit( this ); 
			}
		}

		public void DownloadDataImage(char ToDrive, string ImgFileName)
		{
			Monitor.Enter( this );
			
			try
			{
				m_FAT.DownloadDataImage(ToDrive, ImgFileName);
			}
			finally
			{
				Monitor.Exit( this );
			}
		}

		public ImageType GetImageType(string ImgFileName)
		{
			ImageType Type;
			
			Monitor.Enter( this );
			
			try
			{
				Type = m_FAT.GetImageType(ImgFileName);
			}
			finally
			{
				Monitor.Exit( this );
			}
			
			return Type;
		}
		
		public object[] GetDriverMessages()
		{
			// Runs without taking the instance lock, so it can be called while a download on
			// another thread holds it.
			return m_FAT.GetDriverMessages();
		}
		
		public bool GetDriveReady(char Drive)
		{
			bool ready;
			
			Monitor.Enter( this );
			
			try
			{
				// Char plus string concatenation turns 'E' into "E:\"; Directory.Exists gives
				// false for a drive that is absent or not ready, and the catch wraps anything it
				// throws.
				ready = Directory.Exists(Drive + ":\\");
			}
			catch(Exception e)
			{
				throw new Exception("GetDriveReady : Unable to check presence of drive \"" + Drive + "\". Message = '" + e.Message + "'. Source = '" + e.Source + "'." );
			}
			finally
			{
				Monitor.Exit( this );
			}
				
			return ready;
		}
		
		public void WriteBinary(char ToDrive, byte[] Data)
		{
			Monitor.Enter( this );
			
			try
			{
				m_FAT.WriteBinary(ToDrive, Data);
			}
			finally
			{
				Monitor.Exit( this );
			}
		}
		
		public DelegateProgress ProgressEvent
		{
			get
			{
				return m_Progress;
			}
			set
			{
				m_Progress = value;
			}
		}

		public bool UseImageScaling
		{
			get
			{
				return m_FAT.UseImageScaling;
			}
			set
			{
				m_FAT.UseImageScaling = value;
			}
		}
		
		public long GetDriveMetrics(char ToDrive, DriveMetric DM)
		{
			Monitor.Enter( this );
			
			try
			{
				return m_FAT.GetDriveMetrics(ToDrive, DM);
			}
			finally
			{
				Monitor.Exit( this );
			}
		}
		
		public void WindowsFormatRemovableDrive( char ToDrive, FileSystem FS, bool QuickFormat, string Label )
		{
			Monitor.Enter( this );
			
			try
			{
				// Backslashes are doubled before quotes are escaped, so the backslashes added for
				// quotes are not doubled again. For 'E', FAT32, a label of My "Disk" and a quick
				// format, the arguments are E: /FS:FAT32 /V:"My \"Disk\"" /Q /Y. A null Label
				// throws before the process starts.
				Process Format = Process.Start("format", ToDrive + ": /FS:" + FS + " /V:\"" + Label.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" + (QuickFormat ? " /Q" : "") + " /Y");
				
				// Waits while still holding the instance lock, so other locked calls block until
				// format exits.
				Format.WaitForExit();
				if( Format.ExitCode != 0 )
					throw new Exception("WindowsFormatRemovableDrive : format failed with exit code " + Format.ExitCode);
			}
			finally
			{
				Monitor.Exit( this );
			}
		}
		
		#endregion
	}
	#endregion
	#endregion
}
