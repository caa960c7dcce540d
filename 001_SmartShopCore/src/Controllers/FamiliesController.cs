/*
 * Finds a family's image files in the configured folder. Only the mask "{FAMILYID}" in any case is
 * handled; it matches files whose name without extension equals the FamilyID. Any other mask
 * yields an empty list, so HasImage reports false.
 */
using System;
using System.IO;
using System.Linq;
using VelvaTo.Sage50c.EF;
using System.Collections.Generic;

namespace SmartShop.Core.Controllers
{
    public class FamiliesController
    {
        public bool HasImage(Family family)
        {
            // The folder is checked first because Directory.GetFiles throws for a missing
            // directory.
            if (!Directory.Exists(eCommerce.Settings.Export.Family.ImagesFolderPath))
                return false;

            return GetFileNamesFromImageFileNameMask(family).Count != 0;
        }

        public List<string> GetFileNamesFromImageFileNameMask(Family family)
        {
            var filesNames = new List<string>();

            if (eCommerce.Settings.Export.Family.ImageFileNameMask.ToUpper() == "{FAMILYID}")
            {
                filesNames = Directory.GetFiles(eCommerce.Settings.Export.Family.ImagesFolderPath)
                        .Where(x => Path.GetFileNameWithoutExtension(x).Equals(Convert.ToString(family.FamilyID)))
                        .ToList();
            }

            return filesNames;
        }
    }
}
