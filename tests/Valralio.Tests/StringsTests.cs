using System;
using PlexResources;
using Xunit;

namespace Valralio.Tests
{
	/// <summary>
	/// The app's string table, read the two ways the app reads it.
	/// </summary>
	public class StringsTests
	{
		/// <summary>
		/// After the console sets German (which has no table of its own), a key reads the same
		/// English text through AppStrings and through GetString, and the episode player title
		/// takes the four values its caller passes.
		/// </summary>
		[Fact]
		public void KeyReadsAlikeBothWaysAndFormatKeyTakesItsCallersArguments()
		{
			string before = AppLocalization.CultureName;
			try
			{
				AppLocalization.CultureName = "de-de";
				Assert.Equal("Are you sure you want to exit?", AppStrings.ExitConfirm);
				Assert.Equal(AppStrings.SearchText, AppLocalization.GetString("SearchText"));

				string title = string.Format(AppStrings.TVPlaybackTitle_ShowTitle_SeasonId_EpisodeId_EpisodeName, "Show", "2", "5", "Pilot");
				Assert.Equal("Show - S2 E5 - Pilot", title);
			}
			finally
			{
				AppLocalization.CultureName = before;
			}
		}
	}
}
