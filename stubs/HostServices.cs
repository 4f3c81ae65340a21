// Stand-in for the maker's HostServices framework (not to be had here): only the members that src/Host calls.
using System;

namespace HostServices
{
    public class DatastoreSpec
    {
        public string ConnectionString;
        public string ServiceSpecificFlags;
    }

    public static class ProjectsService
    {
        public const string ProjectsDB = "ProjectsDB";
    }

    public enum ApplicationMode { PRVJ_PlugIn }

    public enum DataItem { Projects, WBSMeasurementsTree, prvjWBSPrjv, WBSprjv }

    public class WBSLoadParams
    {
        public Guid WPId;
    }
}
