/*
 * Backs the application-wide search box and its list of results. Fixed entries (the home page,
 * menu pages except login, and each provider's static entries) are gathered once at construction.
 * Each new search term, after a 500 ms pause in typing, is matched against those entries and also
 * sent to every provider. The combined results are then narrowed by an optional category filter
 * whose chips are rebuilt from the results. Choosing a result clears the search and runs that
 * item's action while the app shows a busy state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CytaVex.Apps.Models;
using CytaVex.Apps.MVVM.Services.Application;
using CytaVex.Apps.MVVM.Services.Data;
using CytaVex.Apps.MVVM.Services.Localization;
using CytaVex.Apps.MVVM.Services.Logging;
using CytaVex.Apps.MVVM.ViewModels;
using CytaVex.Apps.Startup;
using CytaVex.Apps.ViewModels;
using CytaVex.Apps.ViewModels.Authorization;
using CytaVex.Apps.ViewModels.InformationSystem.Assets.Equipments;
using CytaVex.Apps.ViewModels.InformationSystem.Assets.Equipments.Devices;
using CytaVex.Modularity;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace CytaVex.Apps.ViewModels.Home
{
	public class SearchViewModel : ViewModelBase
	{
		/// <summary>
		/// Adapts the master page view model to the navigation interface that provider entries use.
		/// </summary>
		private sealed class SearchNavigation : ISearchNavigation
		{
			private readonly MasterPageViewModel _masterVm;

			public object Host => _masterVm;

			public SearchNavigation(MasterPageViewModel masterVm)
			{
				_masterVm = masterVm;
			}

			public Task NavigateToPageAsync(Type pageViewModelType)
			{
				return _masterVm.NavigateToPageAsync(pageViewModelType);
			}
		}

		/// <summary>
		/// Lets only one HandleSearchText run at a time, so a slow search finishes before the next
		/// term's search starts.
		/// </summary>
		private readonly SemaphoreSlim _handleSearchTextSemaphore = new SemaphoreSlim(1, 1);
		private readonly IReadOnlyList<ISearchProvider> _searchProviders;
		private readonly ISearchNavigation _navigation;

		[Reactive]
		public bool IsThereSearchText { get; set; }

		[Reactive]
		public bool IsSearchHasValue { get; set; }

		[Reactive]
		public bool IsSearching { get; set; }

		public MasterPageViewModel MasterPageVm { get; }

		[Reactive]
		public string? SearchText { get; set; }

		[Reactive]
		public ObservableCollection<SearchItemModel> TotalSearchResults { get; set; }

		[Reactive]
		public ObservableCollection<SearchItemModel> FilteredSearchResults { get; set; }

		[Reactive]
		public ReactiveCommand<SearchItemModel, Unit> SearchResultClickedCommand { get; set; }

		[Reactive]
		public ReactiveCommand<string?, Unit> FilterByModuleCommand { get; set; }

		private ObservableCollection<SearchItemModel> _basicSearchItems { get; set; }

		private ObservableCollection<SearchItemModel> _otherSearchItems { get; set; }

		[Reactive]
		public ObservableCollection<SearchCategoryChip> Categories { get; set; }

		[Reactive]
		public bool AllFilterSelected { get; set; }

		[Reactive]
		public bool IsShowingFromFilter { get; set; }

		[Reactive]
		public string? SelectedFilter { get; set; }

		public SearchViewModel(MasterPageViewModel masterVm)
		{
			Categories = new ObservableCollection<SearchCategoryChip>();
			MasterPageVm = masterVm;
			_navigation = new SearchNavigation(masterVm);
			// Providers are resolved once; the same list serves static entries and live searches.
			_searchProviders = ApplicationServiceProvider.ResolveService<IEnumerable<ISearchProvider>>().ToList();
			FilteredSearchResults = new ObservableCollection<SearchItemModel>();
			TotalSearchResults = new ObservableCollection<SearchItemModel>();

			IsThereSearchText = false;
			IsSearchHasValue = false;
			IsSearching = false;
			DefaultToAllFilter();

			// The search is cleared before the action runs, and the finally block clears the busy
			// flag even if the action throws.
			SearchResultClickedCommand = ReactiveCommand.CreateFromTask(async (SearchItemModel selectedSearchItemModel) =>
			{
				ClearSearchStuff();
				ServiceNotifications.Instance.RaiseIsBusyWithTask(isBusy: true);
				try
				{
					await selectedSearchItemModel.SearchItemAction(selectedSearchItemModel);
				}
				finally
				{
					ServiceNotifications.Instance.RaiseIsBusyWithTask(isBusy: false);
				}
			});

			FilterByModuleCommand = ReactiveCommand.CreateFromTask(async (string? selectedModule) =>
			{
				await FilterByModule(selectedModule);
			});

			_basicSearchItems = new ObservableCollection<SearchItemModel>();
			_otherSearchItems = new ObservableCollection<SearchItemModel>();
			InitialProcessingOfSearchItems();

			// Runs on every change, with no delay, so the flags track the box as the user types,
			// including when it is cleared to null or empty.
			this.WhenAnyValue(x => x.SearchText).Subscribe(_ =>
			{
				IsThereSearchText = !string.IsNullOrEmpty(SearchText);
				IsSearching = !string.IsNullOrEmpty(SearchText);
			});
			// Null is dropped but an empty string still passes. Typing "ab" and pausing 500 ms
			// triggers a single search for "ab", and clearing to "" runs the empty branch of
			// AnalyzeSearchText.
			this.WhenAnyValue(x => x.SearchText).WhereNotNull().Throttle(TimeSpan.FromMilliseconds(500.0))
				.ObserveOn(RxApp.MainThreadScheduler)
				.Subscribe(async _ =>
				{
					await HandleSearchText();
				});
			// Fires only when the collection reference is replaced, not on Clear, which is why the
			// clearing paths set IsSearchHasValue themselves.
			this.WhenAnyValue(x => x.FilteredSearchResults).Subscribe(_ =>
			{
				IsSearchHasValue = FilteredSearchResults.Count > 0;
			});
		}

		/// <summary>
		/// For example, "All" gives null and so all results, while a key that no chip has also
		/// falls back to null.
		/// </summary>
		private Task FilterByModule(string? selectedModule)
		{
			// "All" is the sentinel for no module restriction.
			string? chosen = selectedModule == "All" ? null : selectedModule;
			// Categories is built from a live result set; the chosen module may have vanished.
			SelectedFilter = chosen is not null && Categories.Any(c => c.Key == chosen)
				? chosen
				: null;

			AllFilterSelected = SelectedFilter is null;

			foreach (SearchCategoryChip category in Categories)
				category.IsSelected = category.Key == SelectedFilter;

			IsShowingFromFilter = !AllFilterSelected;
			SetFilteredSearch();
			return Task.CompletedTask;
		}

		public void ClearSearchStuff(bool doUnfocus = true)
		{
			if (doUnfocus)
			{
				MasterPageVm.UnFocusSearchTextBox();
			}

			// Setting this also makes the throttled subscription later run a search on the empty
			// term.
			SearchText = "";
			TotalSearchResults.Clear();
			FilteredSearchResults.Clear();
			IsSearchHasValue = false;
			RemoveFilterCounts();
			DefaultToAllFilter();
		}

		private async Task HandleSearchText()
		{
			await _handleSearchTextSemaphore.WaitAsync();
			try
			{
				await AnalyzeSearchText();
			}
			catch (Exception)
			{
				IsSearching = false;
			}
			finally
			{
				_handleSearchTextSemaphore.Release();
			}
		}

		private async Task AnalyzeSearchText()
		{
			IsSearching = true;
			if (!string.IsNullOrEmpty(SearchText))
			{
				await GenerateOtherSearchItems();
				// Fixed entries match when prefix plus name contains the term, ignoring case under
				// the current culture. Provider results are appended as they are, since the
				// providers already received the term.
				TotalSearchResults = new ObservableCollection<SearchItemModel>(_basicSearchItems.Where(x => (x.PagePrefix + x.PageName).Contains(SearchText, StringComparison.CurrentCultureIgnoreCase)).Concat(_otherSearchItems));
				SetFilteredSearch();
				// Runs after filtering so the chips are built with the current SelectedFilter; if
				// that filter has vanished, the results are refiltered.
				RebuildCategories();
			}
			else
			{
				TotalSearchResults.Clear();
				FilteredSearchResults.Clear();
				IsSearchHasValue = false;
				RemoveFilterCounts();
			}

			IsSearching = false;
		}

		private void DefaultToAllFilter()
		{
			AllFilterSelected = true;
			foreach (SearchCategoryChip category in Categories)
				category.IsSelected = false;
			IsShowingFromFilter = false;
			SelectedFilter = null;
		}

		private void RemoveFilterCounts()
		{
			// Swaps in an empty collection rather than clearing, so the bound view gets the new
			// reference.
			Categories = new ObservableCollection<SearchCategoryChip>();
		}

		// Built only while a search term exists, so the chips always match the
		// current results instead of a stale set from an old term.
		private void RebuildCategories()
		{
			Categories = new ObservableCollection<SearchCategoryChip>(
				SearchCategoryChip.From(from r in TotalSearchResults select r.Category, SelectedFilter));

			if (SelectedFilter is not null && Categories.All(c => c.Key != SelectedFilter))
			{
				DefaultToAllFilter();
				// the results were filtered by the vanished category; show them all, as the All chip says
				SetFilteredSearch();
			}
		}

		private void SetFilteredSearch()
		{
			// Keeps only results whose Category equals the selected key exactly.
			if (SelectedFilter is not null)
				FilteredSearchResults = new ObservableCollection<SearchItemModel>(TotalSearchResults.Where(s => s.Category == SelectedFilter));
			else
				FilteredSearchResults = new ObservableCollection<SearchItemModel>(TotalSearchResults);
		}

		private async Task NavigateToEntryPage(SearchItemModel searchItemModel)
		{
			if (searchItemModel.PageViewModelType is not null)
			{
				await MasterPageVm.NavigateToPageAsync(searchItemModel.PageViewModelType);
			}
		}

		private void InitialProcessingOfSearchItems()
		{
			// Home is added first and always, since it comes from no menu contribution.
			_basicSearchItems.Add(new SearchItemModel("Home Page", "Pages", NavigateToEntryPage)
			{
				PageViewModelType = typeof(DashboardViewModel)
			});

			foreach (var contribution in AppBootstrapper.Modules.MenuContributions)
			{
				// The login page is left out of the searchable pages.
				if (contribution.PageViewModelType == typeof(LoginPageViewModel))
				{
					continue;
				}

				_basicSearchItems.Add(new SearchItemModel(contribution.Text + " Page", "Pages", NavigateToEntryPage)
				{
					PageViewModelType = contribution.PageViewModelType
				});
			}

			foreach (ISearchProvider provider in _searchProviders)
			{
				// Static entries are read once here, while SearchAsync is called again for every
				// term.
				foreach (SearchEntry entry in provider.GetStaticEntries())
				{
					_basicSearchItems.Add(ToSearchItem(entry));
				}
			}
		}
		private async Task GenerateOtherSearchItems()
		{
			// The term is read once, so every provider searches the same text even if the box
			// changes meanwhile.
			string term = SearchText!;
			var results = new List<SearchItemModel>();
			// Providers run one after another; one that throws is logged and skipped, so the
			// others' results for this term still show.
			foreach (ISearchProvider provider in _searchProviders)
			{
				try
				{
					IReadOnlyList<SearchEntry> found = await provider.SearchAsync(term);
					results.AddRange(found.Select(ToSearchItem));
				}
				catch (Exception ex)
				{
					AppLog.Error(ex, "Search provider failed for {Term}", term);
				}
			}

			// Replaced in one step after all providers finish, so AnalyzeSearchText sees a
			// complete set.
			_otherSearchItems = new ObservableCollection<SearchItemModel>(results);
		}

		private SearchItemModel ToSearchItem(SearchEntry entry)
		{
			// The item's action ignores its argument and asks the entry to navigate through the
			// adapter to the master page.
			return new SearchItemModel(entry.Text, entry.Category, _ => entry.NavigateAsync(_navigation), entry.Prefix);
		}
	}
}
