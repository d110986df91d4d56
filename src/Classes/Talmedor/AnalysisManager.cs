using System;
using System.Text;

using System.IO;
using Alreno.Classes.Media;

namespace Alreno.Classes.Talmedor
{
	/// <summary>
	/// Singleton class to manage Media files
	/// </summary>
	public sealed class AnalysisManager
	{
		/// <summary>
		/// Lazy singleton with no locking, so the first access must not race across threads.
		/// </summary>
		private static AnalysisManager analysisManager;
		private string anaExtension = Constants.ANALYSIS_EXT;
		/// <summary>
		/// The cache folder is taken from resources and placed under the program folder.
		/// </summary>
		private string anaFolder = Properties.Resources.AnalysisFolder;
		private AnalysisManager()
		{ 
		}

		public static AnalysisManager AnalysisManagerInstance
		{
			get
			{
				if (analysisManager == null)
				{
					analysisManager = new AnalysisManager();
				}

				return analysisManager;
			}
		}

		/// <summary>
		/// Get a previously read analysis from the repository
		/// </summary>
		/// <param name="filePath"></param>
		/// <returns>The data associated with this file</returns>
		public byte[] GetAnalysisData(string filePath)
		{
			string analysisPath = Path.Combine(Controls.Helper.ExecutingAssembly(), anaFolder);
			FileInfo fileInfo = new FileInfo(filePath);
			// The cache key is the file name plus its write-time hash, so changing a file makes
			// its older entry miss.
			string anaFilePath = Path.Combine(analysisPath, GetAnalysisFileName(fileInfo));
			// Returns null when there is no cached entry, and callers treat that as a miss.
			byte[] analysisData = null;
			if (File.Exists(anaFilePath))
			{
				// A stream left open after an exception from Read is not closed here.
				FileStream fileStream = new FileStream(anaFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
				analysisData = new byte[fileStream.Length];
				fileStream.Read(analysisData, 0, (int)fileStream.Length);
				fileStream.Close();
			}

			return analysisData;
		}

		/// <summary>
		/// Save analysis data into the repository
		/// </summary>
		/// <param name="filePath"></param>
		/// <param name="analysisData"></param>
		/// <param name="size"></param>
		public void SaveAnalysisData(string filePath,
									byte[] analysisData,
									int size)
		{
			string analysisPath = Path.Combine(Controls.Helper.ExecutingAssembly(), anaFolder);
			ulong freeBytes, totalBytes, totalFreeBytes;
			MediaManager.GetDiskFreeSpaceEx(analysisPath, out freeBytes, out totalBytes, out totalFreeBytes);
			// Below about 10 MB free, the whole cache is cleared before writing.
			if (totalFreeBytes < Constants.MIN_STORAGE_FOR_ANALYSIS)
			{
				ClearAnalysisData();
			}
			// Free space is read again after clearing. If there is still no more than 10 MB,
			// nothing is saved.
			MediaManager.GetDiskFreeSpaceEx(analysisPath, out freeBytes, out totalBytes, out totalFreeBytes);
			if (totalFreeBytes > Constants.MIN_STORAGE_FOR_ANALYSIS)
			{
				FileInfo fileInfo = new FileInfo(filePath);
				string anaFilePath = Path.Combine(analysisPath, GetAnalysisFileName(fileInfo));
				if (analysisData != null)
				{
					// CreateNew throws when the file already exists, so saving the same file and
					// timestamp twice fails.
					FileStream fileStream = new FileStream(anaFilePath, FileMode.CreateNew);
					// Writes at most size bytes, clamped to the array length so it never reads
					// past the buffer.
					fileStream.Write(analysisData, 0, Math.Min(size, analysisData.Length));
					fileStream.Flush();
					fileStream.Close();
				}
			}
		}

		/// <summary>
		/// Delete existing analysis data
		/// </summary>
		public void ClearAnalysisData()
		{
			string analysisPath = Path.Combine(Controls.Helper.ExecutingAssembly(), anaFolder);
			DirectoryInfo analysisDirInfo = new DirectoryInfo(analysisPath);
			// Only files with the .ana extension in the cache folder are deleted.
			FileInfo[] fileInfos = analysisDirInfo.GetFiles("*" + anaExtension);
			foreach (FileInfo anaFileInfo in fileInfos)
			{
				File.Delete(anaFileInfo.FullName);
			}
		}

		/// <summary>
		/// The ana file name generation
		/// </summary>
		/// <param name="anaFileInfo"></param>
		/// <returns></returns>
		private string GetAnalysisFileName(FileInfo anaFileInfo)
		{
			StringBuilder anaFileName = new StringBuilder(string.Empty);
			anaFileName.Append(anaFileInfo.Name);
			anaFileName.Append(".");
			anaFileName.Append(Hash(anaFileInfo));
			anaFileName.Append(anaExtension);
			return anaFileName.ToString();
		}

		/// <summary>
		/// A hash to differentiate between files and their modification dates
		/// </summary>
		/// <param name="anaFileInfo"></param>
		/// <returns></returns>
		public static string Hash(FileInfo anaFileInfo)
		{
			// Ticks divided by 10,000,000 give whole seconds, so edits less than a second apart
			// share a hash. For example 635000000001234567 ticks gives 63500000000.
			return (anaFileInfo.LastWriteTime.Ticks/10000000L).ToString();
		}
	}
}
