namespace com.garmevan.console.backupagentsview
{
	/// <summary>
	/// The "iconidx" a v5 agent gives each file: its selection state, which picks the file icon.
	/// </summary>
	public enum FileSelectAttribs
	{
		File = 0,
		DeniedFile = 1,
		ExcludedFile = 2,
		SelectedFile = 3,
		FilteredFile = 4,
		FileProfilingExcluded = 5,
		FileProfilingFilterIncluded = 6,
		FileProfilingIncluded = 7
	}
}
