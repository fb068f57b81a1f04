/*
 * Holds a security group's name, total user count and path.
 */
namespace Core.ADService.Models
{
    public class SecurityGroup
    {
        public string Name { get; set; }
        public int TotalUsers { get; set; }
        public string Path { get; set; }
    }
}
