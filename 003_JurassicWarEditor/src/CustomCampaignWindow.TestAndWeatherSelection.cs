/*
 * Tests a mission only after pending edits commit, and switches the edited weather event only once
 * any draft is resolved and the navigation is still current.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Security.Cryptography;
using JurassicWar.Core.Maps;
using static JurassicWar.Core.Maps.CustomMapFile;
namespace JurassicWar.Editor;

/// <summary>Authors a playable, ordered set of custom missions.</summary>
sealed partial class CustomCampaignWindow : UserControl
{
 async Task<CustomCampaignFile.Mission?> PrepareTestMissionAsync()
 {
  if(await CommitAsync()) // Never test stale form values beside a newer edit.
   return CaptureTestMission();
  throw new InvalidDataException(
   "Keep or repair the pending weather event before testing.");
 }

 async Task<bool> SelectWeatherEventAsync(CustomCampaignFile.WeatherEvent? requested)
 {
  // Each call takes a new revision, which IsWeatherNavigationCurrent checks with the captured
  // campaign and mission after the await.
  var revision = ++_weatherSelectionRevision;
  var campaign = _campaign;
  var mission = _selected;
  if(!await ResolveWeatherDraftForNavigationAsync(campaign, mission, revision))
  {
   if(IsWeatherNavigationCurrent(campaign, mission, revision))
   {
    // The list goes back to the event still being edited, with _binding held only for that
    // assignment.
    var restoreBinding = _binding;
    _binding = true;
    _weatherList.SelectedItem = _editingWeather;
    _binding = restoreBinding;
   }
   return false;
  }
  if(!IsWeatherNavigationCurrent(campaign, mission, revision))
   return false;
  var wasBinding = _binding;
  _binding = true;
  try
  {
   // An Id missing from the selected mission leaves _editingWeather null.
   _editingWeather = _selected?.WeatherEvents?.FirstOrDefault(e => e.Id == requested?.Id);
   _weatherList.SelectedItem = _editingWeather;
   BindWeatherForm();
  }
  finally
  {
   // The finally restores _binding even if BindWeatherForm throws.
   _binding = wasBinding;
  }
  return true;
 }
}
