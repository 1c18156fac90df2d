/*
 * Checks a component shipped as a zip by extracting it into a fresh temp folder with base-class
 * helpers, reporting any extraction error through the progress delegate and then deleting the
 * folder.
 */
using System.IO;

namespace Matrox.Components
{
    /// <summary>
    /// Checks that a component shipped as a .zip file extracts.
    /// </summary>
    public class ZipComponentFileValidator : ComponentFileValidator
    {
        public override bool ValidateComponent(MatroxSv2FirmwareComponents.FirmwareComponent firmwareComponent, string sourceFile, UpdateDelegate updateDelegate)
        {
            string tempFolder = CreateTempFolder();
            string error;
            // On failure, error holds a text such as "maintenance.zip is not a valid zip file",
            // which the damaged-zip test expects to find in the output.
            bool valid = ExtractZipToTempFolder(firmwareComponent, tempFolder, sourceFile, out error);
            if (!valid)
            {
                // A percent of -1 marks the message as carrying no progress percent.
                updateDelegate(-1, error);
            }

            // The folder is deleted recursively whether or not extraction worked, so nothing
            // extracted is left behind.
            Directory.Delete(tempFolder, true);
            return valid;
        }
    }
}
