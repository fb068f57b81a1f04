/*
 * Unit record; GetOriginalOrganizationalUnitName maps Name to OriginalName.
 */
namespace Core.ADService.Models
{
    public class OrganizatinalUnit
    {
        public string Name { get; set; }
        public string OriginalName { get; set; }
        public int TotalUsers { get; set; }
    }
}
