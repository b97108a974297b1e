/*
 * Plain data describing one installed addin, filled from its registry subkey.
 */
namespace ElroZo.Api
{
    public class AddinRegistration
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Location { get; set; }
        public string Namespace { get; set; }
    }
}
