/*
 * One camera row in the paged listing; VideoSystemName holds the parent device's name.
 */
namespace quadavan.LordaVo.ExternalAPIs
{
    public class ApiVideoCameraDto
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string CameraIdentity { get; set; }

        public string VideoSystemName { get; set; }
    }
}
