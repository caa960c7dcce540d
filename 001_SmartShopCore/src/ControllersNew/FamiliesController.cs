/*
 * Tells whether a family has an image in the export folder. HasImage checks that the folder exists
 * before GetFileNamesFromImageFileNameMask lists it, since listing a missing folder would throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelvaTo.Core.Models;
using System.IO;

namespace SmartShop.Core.ControllersNew
{
    public class FamiliesController
    {
        #region Methods

        public bool HasImage(Family family)
        {
            bool result = false;

            bool directoryExists = Directory.Exists(eCommerce.Settings.Export.Family.ImagesFolderPath);
            if (!directoryExists)
            {
                return result;
            }

            List<string> filesOrder = GetFileNamesFromImageFileNameMask(family);
            result = filesOrder.Count > 0;

            return result;
        }

        public List<string> GetFileNamesFromImageFileNameMask(Family family)
        {
            List<string> filesOrder = new List<string>();

            // Only the mask {FAMILYID}, in any letter case, is handled. It matches files of any
            // extension whose base name equals the id, so family 12 finds 12.jpg and 12.png but
            // not 120.jpg. Any other mask gives an empty list.
            if (eCommerce.Settings.Export.Family.ImageFileNameMask.ToUpper() == "{FAMILYID}")
            {
                filesOrder = Directory.GetFiles(eCommerce.Settings.Export.Family.ImagesFolderPath).Where(x => Path.GetFileNameWithoutExtension(x).Equals(Convert.ToString(family.FamilyID))).ToList();
            }

            return filesOrder;
        }

        #endregion Methods
    }
}
