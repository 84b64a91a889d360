/*
 * Plain data holder for an export's source file, fingerprint, units and string-keyed sets of
 * parameter names.
 */
using System;
using System.Collections.Generic;

namespace ZenleNia
{
    public class ExportFileInfo
    {
        public string SourceFile;
        public Guid SourceFingerprint;
        public string SourceUnits;
        public Dictionary<string, HashSet<string>> ParamNames;
    }
}
