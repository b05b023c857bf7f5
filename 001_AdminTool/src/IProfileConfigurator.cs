using ExecutionTool.Profile;

namespace AdminTool
{
	/// <summary>
	/// Panels fill controls from a profile and write edits back into it.
	/// </summary>
	public interface IProfileConfigurator
	{
		void LoadProfile(Profile profile);
		void SaveProfile(Profile profile);
	}
}
