/*
 * Provides shared helpers for firmware component validators. CreateTempFolder makes a new
 * GUID-named directory under the system temp path. ExtractZipToTempFolder unzips an archive into a
 * given folder and turns any failure into a message prefixed with the component name. Subclasses
 * supply ValidateComponent.
 */
using System;
using System.IO;

namespace Matrox
{
    public abstract class ComponentFileValidator
    {
        public string CreateTempFolder()
        {
            string tempFolderName = System.Guid.NewGuid().ToString();
            string tempFolder = Path.Combine(Path.GetTempPath(), tempFolderName);
            System.IO.Directory.CreateDirectory(tempFolder);
            return tempFolder;
        }

        public bool ExtractZipToTempFolder(Matrox.MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent, string tempFolderName, string zipFile, out string error)
        {
            error = string.Empty;
            try
            {
                System.IO.Compression.ZipFile.ExtractToDirectory(zipFile, tempFolderName);
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions raised from System.IO.Compression get the localized UnzipError text,
                // with %file% replaced by the component's update file name; any other failure uses
                // the exception's own message.
                if (ex.Source.Equals("System.IO.Compression"))
                {
                    error = firmwareComponent.Name + ": " + MatroxCommon.GetResourceString("UnzipError").Replace("%file%", firmwareComponent.UpdateFileName);
                }
                else
                {
                    error = firmwareComponent.Name + ": " + ex.Message;
                }
            }
            return false;
        }

        public abstract bool ValidateComponent(Matrox.MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent, string sourceFile, UpdateDelegate updateDelegate);
    }
}
