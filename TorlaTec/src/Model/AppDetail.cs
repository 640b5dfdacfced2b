/*
 * Holds four settable text values for one app, with no logic.
 */
using System;

namespace TorlaTec.Model
{
    public class AppDetail
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Icon { get; set; }
        public string BundleId { get; set; }
    }
}
