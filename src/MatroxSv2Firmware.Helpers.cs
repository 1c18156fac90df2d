/*
 * Helpers for a firmware updater. They put required components in flashing order from each
 * component's required-after and required-before lists, drawing on a provided component pool and
 * reporting each addition through ProgressReport. They read the mount table through shell commands
 * to test root write access and to find the device behind a mount path. They also compare and
 * validate dotted version strings, pick a block size for a file length, and inflate raw deflate
 * data. The ordering helper reads the enclosing class's ProductInformation and edits the caller's
 * list in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Diagnostics;
using NLog;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Linq;

namespace Matrox
{
	public partial class MatroxSv2Firmware
	{
		public delegate bool CopyFilesDelegate(MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent, bool copyForCanUpdateMethod, bool useHttp);

		/// <summary>
		/// Groups a named reader-writer lock with a component list and an index list, so one item's
		/// components can be guarded together.
		/// </summary>
		private class ItemLock
		{
			public ItemLock(String name)
			{
				Name = name;
				Locker = new ReaderWriterLockSlim();
				FirmwareComponentList = new List<MatroxSv2FirmwareComponents.FirmwareComponent>();
				IndexList = new List<Int32>();
			}

			/// <summary>
			/// Leaves every property null, so only the named constructor gives an instance whose
			/// lock and lists can be used.
			/// </summary>
			private ItemLock()
			{

			}

			public ReaderWriterLockSlim Locker { get; private set; }

			public String Name { get; private set; }

			public List<MatroxSv2FirmwareComponents.FirmwareComponent> FirmwareComponentList { get; private set; }

			public List<Int32> IndexList { get; private set; }
		}

		/// <summary>
		/// Resolves firmwareComponent's dependencies into componentListBeingAddedInto.
		/// Required-after names are appended at the end and required-before names are inserted at
		/// their RequiredBeforeIndex. Each added component's own required-after list is resolved in
		/// turn. Only components matching ProductInformation are kept, and only the first pool
		/// entry with a given name is used.
		/// </summary>
		private void IncludeRequiredComponents(MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent, ref List<MatroxSv2FirmwareComponents.FirmwareComponent> componentListBeingAddedInto, List<MatroxSv2FirmwareComponents.FirmwareComponent> componentListProvided, String devicePath, String rootMountDevice)
		{
			foreach (string packageAfterName in firmwareComponent.RequiredAfterList)
			{
				bool isSet = false;
				for (int i = 0; i < componentListBeingAddedInto.Count; i++)
				{
					MatroxSv2FirmwareComponents.FirmwareComponent matroxSv2FirmwareComponent = componentListBeingAddedInto[i];
					if (matroxSv2FirmwareComponent.Name == packageAfterName)
					{
						// An entry already pulled in by a parent stays where it is. Any other
						// entry is removed, and it is appended again at the end only if it targets
						// this product, so it flashes after the parent.
						if (matroxSv2FirmwareComponent.AddedByParent)
						{
							isSet = true;
							break;
						}
						else
						{
							componentListBeingAddedInto.RemoveAt(i);
							if (!MatroxSv2FirmwareComponents.IsComponentTargetedMatch(matroxSv2FirmwareComponent, ProductInformation))
							{
								break;
							}

							componentListBeingAddedInto.Add(matroxSv2FirmwareComponent);
							isSet = true;
							break;
						}
					}
				}

				if (!isSet)
				{
					for (int i = 0; i < componentListProvided.Count; i++)
					{
						if (componentListProvided[i].Name == packageAfterName)
						{
							if (!MatroxSv2FirmwareComponents.IsComponentTargetedMatch(componentListProvided[i], ProductInformation))
							{
								break;
							}
							// The version is only looked up on the device when the entry's first
							// version string has at least three characters and a root mount device
							// is given. Otherwise the message names the component without a
							// version. VersionList must not be empty here.
							if (componentListProvided[i].VersionList[0].Length < 3
								|| string.IsNullOrWhiteSpace(rootMountDevice))
							{
								ProgressReport(-1, GetResource("AddingRequiredComponent").Replace("%name%", componentListProvided[i].FriendlyName), true);
							}
							else
							{
								String newVersion = null;
								GetComponentVersion(componentListProvided[i], devicePath, rootMountDevice, out newVersion, true);
								ValidateVersionString(ref newVersion, componentListProvided[i]);
								ProgressReport(-1, GetResource("AddingRequiredComponentVersion").Replace("%name%", componentListProvided[i].FriendlyName).Replace("%version%", newVersion), true);
							}

							componentListBeingAddedInto.Add(componentListProvided[i]);
							// Marks the entry so a later dependent finds it in place instead of
							// moving it to the end again.
							componentListProvided[i].AddedByParent = true;

							if (componentListProvided[i].RequiredAfterList.Count > 0)
							{
								//required after packages could still be required for flashing 
								IncludeRequiredComponents(componentListProvided[i], ref componentListBeingAddedInto, componentListProvided, devicePath, rootMountDevice);
							}

							break;
						}
					}
				}
			}

			foreach (string packageBeforeName in firmwareComponent.RequiredBeforeList)
			{
				bool isSet = false;
				for (int i = 0; i < componentListBeingAddedInto.Count; i++)
				{
					MatroxSv2FirmwareComponents.FirmwareComponent matroxSv2FirmwareComponent = componentListBeingAddedInto[i];
					if (matroxSv2FirmwareComponent.Name == packageBeforeName)
					{
						// An existing before-entry is kept only if it targets this product. A
						// non-matching one is dropped and then looked up again in the pool.
						if (MatroxSv2FirmwareComponents.IsComponentTargetedMatch(matroxSv2FirmwareComponent, ProductInformation))
						{
							isSet = true;
							break;
						}

						componentListBeingAddedInto.RemoveAt(i);
						break;
					}
				}

				if (!isSet)
				{
					for (int i = 0; i < componentListProvided.Count; i++)
					{
						if (componentListProvided[i].Name == packageBeforeName)
						{
							if (!MatroxSv2FirmwareComponents.IsComponentTargetedMatch(componentListProvided[i], ProductInformation))
							{
								break;
							}
							if (componentListProvided[i].VersionList[0].Length < 3)
							{
								ProgressReport(-1, GetResource("AddingRequiredComponentBefore").Replace("%name%", componentListProvided[i].FriendlyName).Replace("%parent%", firmwareComponent.FriendlyName), true);
							}
							else
							{
								String newVersion = null;
								GetComponentVersion(componentListProvided[i], devicePath, rootMountDevice, out newVersion, true);
								ValidateVersionString(ref newVersion, componentListProvided[i]);
								ProgressReport(-1, GetResource("AddingRequiredComponentBeforeVersion").Replace("%name%", componentListProvided[i].FriendlyName).Replace("%parent%", firmwareComponent.FriendlyName).Replace("%version%", newVersion), true);
							}

							// RequiredBeforeIndex must lie between 0 and the list's current count,
							// or Insert throws. Unlike after-entries, these are not marked
							// AddedByParent.
							componentListBeingAddedInto.Insert(componentListProvided[i].RequiredBeforeIndex, componentListProvided[i]);

							if (componentListProvided[i].RequiredAfterList.Count > 0)
							{
								//required after packages could still be required for flashing 
								IncludeRequiredComponents(componentListProvided[i], ref componentListBeingAddedInto, componentListProvided, devicePath, rootMountDevice);
							}

							break;
						}
					}
				}
			}

			return;
		}

		/// <summary>
		/// See if the root mount has write access
		/// </summary>
		/// <returns>true if root mount has write access, false otherwise</returns>
		private bool RootMountHasWriteAccess()
		{
			List<String> outputList;
			RunCommand("mount", out outputList);
			// Only the first line printed by mount is checked, so the result depends on which
			// mount that line lists.
			return outputList[0].Contains("(rw");
		}

		private string GetMountPathPartition(string mountPath)
		{
			Log.Debug("Entering MatroxSv2Firmware.GetMountPathPartition with mountPath=" + mountPath);
			var partitionLabel = string.Empty;
			List<String> outputList = null;
			// The path is wrapped in single quotes for the shell, and each embedded quote becomes
			// '\''. For example, it's becomes 'it'\''s'. A null path becomes the empty argument
			// ''.
			string quotedMountPath = "'" + (mountPath ?? string.Empty).Replace("'", "'\\''") + "'";
			// Appending echo $? makes the last output line grep's exit status, and "0" means at
			// least one mount line matched.
			RunCommand("mount | grep " + quotedMountPath + " ; echo $?", out outputList);
			if (outputList[outputList.Count - 1] == "0")
			{
				// Takes the first whitespace-separated field of the first matching line, which is
				// the mounted device. An empty string is returned when nothing matched.
				partitionLabel = outputList[0].Split()[0];
			}

			Log.Debug("Exiting MatroxSv2Firmware.GetMountPathPartition with partitionLabel=" + partitionLabel);
			return partitionLabel;
		}

		/// <summary>
		/// Returns the largest power of two up to 1024 that divides fileSize. For 3000, the halving
		/// runs 1024, 512, ..., 16 and stops at 8, since 3000 = 8 × 375. An odd size gives 1, and
		/// zero gives 1024.
		/// </summary>
		private int GetBlockSize(int fileSize)
		{
			int blockSize = 1024;
			while(0 != fileSize % blockSize)
				blockSize /= 2;

			return blockSize;
		}

		//Returns true if currentVersion is equal to or newer than referenceVersion
		//Returns false if either version parameter isn't able to be parsed
		private bool VersionEqualOrNewer(string currentVersion, string referenceVersion)
		{
			bool currentVersionIsEqualOrNewer = true;

			// A part that is not numeric, such as the empty part in "1..2", or a null argument
			// throws. The catch turns that into false.
			try
			{
				Log.Debug("Entering MatroxSv2Firmware.VersionEqualOrNewer with currentVersion: " + currentVersion + " and referenceVersion: " + referenceVersion);
				if (referenceVersion.Length == 0)	//an empty string can be constructed implicitly e.g. required after can omit the version
				{
					return true;
				}

				if (currentVersion.Length == 0) //an empty string can be constructed implicitly and can be the case with unknown version
				{
					return false;
				}

				// Dashes count as separators, so "1.0-2" compares as "1.0.2".
				if (referenceVersion.Contains("-"))
				{
					referenceVersion = referenceVersion.Replace('-', '.');
				}

				if (currentVersion.Contains("-"))
				{
					currentVersion = currentVersion.Replace('-', '.');
				}

				//Components must have 4 natural numbers within a string, with periods separating each
				//eg. "1.0.0.31" and so the elements are parsed by first splitting the string on its periods
				string[] curSplit = currentVersion.Split('.');
				string[] refSplit = referenceVersion.Split('.');

				int componentCount = refSplit.Length > curSplit.Length ? refSplit.Length : curSplit.Length;
				for (int i = 0; i < componentCount; i++)
				{
					int currentValue = (curSplit.Length > i ? Convert.ToInt32(curSplit[i], CultureInfo.InvariantCulture.NumberFormat) : 0);	//zero if current string is too short
					int refValue = (refSplit.Length > i ? Convert.ToInt32(refSplit[i], CultureInfo.InvariantCulture.NumberFormat) : 0);		//zero if reference string is too short
					if (currentValue > refValue)
					{
						break;
					}

					if (currentValue < refValue)
					{
						currentVersionIsEqualOrNewer = false;
						break;
					}
				}

				Log.Debug("Exiting MatroxSv2Firmware.VersionEqualOrNewer");
			}
			catch (Exception exception)
			{
				Log.Debug("Exception occurred in VersionEqualOrNewer: " + exception.ToString());
				currentVersionIsEqualOrNewer = false;	//default to trying an update
			}
			return currentVersionIsEqualOrNewer;
		}

		// The version should be 4 number separated by '.'
		// example : 1.02.31.15
		private void ValidateVersion(ref string version)
		{
			Log.Debug("Entering MatroxSv2Firmware.ValidateVersion with version: " + version);

			bool isValid = false;
			if (version.Length > 0)
			{
				string[] versionList = version.Split('.');
				isValid = (versionList.Length == 4);
				if(isValid)
				{
					for (int i = 0; i < 4; i++)
					{
						try
						{
							// Each part must parse as an Int32 under the current culture. A part
							// like "abc" or one beyond Int32 range makes the version invalid.
							Convert.ToInt32(versionList[i]);
						}
						catch (Exception exception)
						{
							Log.Error("Exception occurred in MatroxSv2Firmware.ValidateVersion", exception);
							isValid = false;
							break;
						}
					}
				}
			}
			if (!isValid)
			{
				// Any version that is empty, has other than four parts, or has an unparsable part
				// is replaced, so callers always get a usable string back.
				version = DefaultVersion;
			}

			Log.Debug("Exiting MatroxSv2Firmware.ValidateVersion");
		}

		/// <summary>
		/// Inflates raw deflate data with no zlib or gzip header and returns the whole decompressed
		/// buffer.
		/// </summary>
		private static Byte[] Decompress(Byte[] data)
		{
			MemoryStream input = new MemoryStream(data);
			MemoryStream output = new MemoryStream();
			using (DeflateStream dstream = new DeflateStream(input, CompressionMode.Decompress))
			{
				// Disposing the DeflateStream also closes the input stream. The output
				// MemoryStream stays open, so ToArray can still read it.
				dstream.CopyTo(output);
			}
			return output.ToArray();
		}
	}
}
