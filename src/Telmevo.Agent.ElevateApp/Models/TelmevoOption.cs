namespace Telmevo.Agent.ElevateApp.Models
{
	public class TelmevoOption
	{
		public string Name { get; set; }
		public int Index { get; set; }
	}
}
