using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DraneRia.Core.Services
{
    /// <summary>
    /// Lists the fixed local volumes a Full System Image can include besides C:, which wbadmin's
    /// -allCritical always images.
    /// </summary>
    public static class LocalFixedDriveEnumerator
    {
        /// <summary>
        /// Drive letters in wbadmin's -include form ("D:", "E:"), ready drives only, in order.
        /// </summary>
        public static IEnumerable<string> GetAdditionalFixedDriveLetters()
        {
            return DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                .Select(d => d.Name.TrimEnd('\\'))
                .Where(name => name.Length == 2 && char.IsLetter(name[0]) && name[1] == ':'
                    && !string.Equals(name, "C:", StringComparison.OrdinalIgnoreCase))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
