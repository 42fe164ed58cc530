using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Rennedex.PowerTools.Components.Common;
using Rennedex.PowerTools.Components.Controls;
using Rennedex.PowerTools.Components.Ai;
using Rennedex.PowerTools.Components.Tools.Abstractions;
using Rennedex.PowerTools.Ai.Abstractions;

namespace Rennedex.PowerTools.Components.Tools;

public partial class RennedexLandingPage : RennedexResponsiveComponentBase, IAsyncDisposable
{
  private void AddSection(LandingPageSectionType sectionType)
  {
    // The menu closes even when the editor is read-only.
    _showAddMenu = false;
    if (ReadOnly)
    {
      return;
    }

    // Using max Order plus one avoids clashing with existing Order values even when they have
    // gaps. An empty page starts at 0.
    var nextOrder = _doc.Sections.Count > 0 ? _doc.Sections.Max(s => s.Order) + 1 : 0;
    var section = sectionType switch
    {
      LandingPageSectionType.Header => LandingPageTemplates.CreateHeaderSection(nextOrder),
      LandingPageSectionType.Features => LandingPageTemplates.CreateFeaturesSection(nextOrder),
      LandingPageSectionType.Content => LandingPageTemplates.CreateContentSection(nextOrder, "Content"),
      LandingPageSectionType.ImageText => LandingPageTemplates.CreateImageTextSection(nextOrder),
      LandingPageSectionType.Testimonials => LandingPageTemplates.CreateTestimonialsSection(nextOrder),
      LandingPageSectionType.Pricing => LandingPageTemplates.CreatePricingSection(nextOrder),
      LandingPageSectionType.Contact => LandingPageTemplates.CreateContactSection(nextOrder),
      LandingPageSectionType.Footer => LandingPageTemplates.CreateFooterSection(nextOrder),
      LandingPageSectionType.Custom => LandingPageTemplates.CreateCustomSection(nextOrder),
      LandingPageSectionType.Carousel => LandingPageTemplates.CreateCarouselSection(nextOrder),
      _ => LandingPageTemplates.CreateCustomSection(nextOrder)
    };

    TranslateNewSectionLabel(section);
    foreach (var sc in section.SubComponents)
    {
      TranslateNewSubComponentLabel(sc);
    }

    // The new section is always appended, at index Count.
    var command = new LpAddSectionCommand(section, _doc.Sections.Count);
    _undoRedo.Execute(command, _doc);
    _selectedSectionId = section.Id;
    _selectedSection = section;
    _selectedComponentId = section.Id;
    // The section is expanded only when it has sub-components to show.
    if (section.SubComponents.Count > 0)
    {
      _expandedSections.Add(section.Id);
    }
    NotifyDocumentChanged();
  }

  private void ConfirmDeleteSection(LandingPageSection section)
  {
    _sectionToDelete = section;
    _showSectionDeleteDialogue = true;
  }

  private void DeleteConfirmed()
  {
    if (_sectionToDelete == null)
    {
      return;
    }
    var command = new LpRemoveSectionCommand(_sectionToDelete);
    _undoRedo.Execute(command, _doc);
    if (_selectedSectionId == _sectionToDelete.Id)
    {
      _selectedSectionId = null;
      _selectedSection = null;
      _selectedComponentId = null;
    }
    // After a removal the Order values are renumbered to match list positions, 0 to n-1.
    ReorderSections();
    NotifyDocumentChanged();
  }

  private void OnSectionDeleteDialogueClosed(RennedexDialogueResult result)
  {
    if (result.Reason == RennedexDialogueCloseReason.Yes)
    {
      DeleteConfirmed();
    }
    // The pending state is cleared whatever way the dialogue was closed.
    _sectionToDelete = null;
    _showSectionDeleteDialogue = false;
  }

  private void ConfirmDeleteSubComponent(string sectionId, LandingPageSubComponent sc)
  {
    _subCompToDeleteSectionId = sectionId;
    _subCompToDelete = sc;
    _showSubCompDeleteDialogue = true;
  }

  private void OnSubCompDeleteDialogueClosed(RennedexDialogueResult result)
  {
    if (result.Reason == RennedexDialogueCloseReason.Yes && _subCompToDelete != null && _subCompToDeleteSectionId != null)
    {
      ExecuteRemoveSubComponent(_subCompToDeleteSectionId, _subCompToDelete);
    }
    _subCompToDelete = null;
    _subCompToDeleteSectionId = null;
    _showSubCompDeleteDialogue = false;
  }

  private void OnBgImageDeleteDialogueClosed(RennedexDialogueResult result)
  {
    if (result.Reason == RennedexDialogueCloseReason.Yes)
    {
      _bgImageUrl = "";
      StateHasChanged();
    }
    _showBgImageDeleteDialogue = false;
  }

  private void ToggleSectionVisibility(LandingPageSection section)
  {
    ExecuteToggleVisibility(section);
  }

  private void ToggleAddMenu()
  {
    _showAddMenu = !_showAddMenu;
  }

  [JSInvokable]
  public void OnSectionReordered(string sourceId, string targetId, bool insertBefore)
  {
    // Ids that are unknown, for example ones from a stale DOM, make the drop do nothing.
    var source = _doc.Sections.FirstOrDefault(s => s.Id == sourceId);
    var target = _doc.Sections.FirstOrDefault(s => s.Id == targetId);
    if (source == null || target == null)
    {
      return;
    }

    var fromIndex = _doc.Sections.IndexOf(source);
    var toIndex = _doc.Sections.IndexOf(target);

    // When dropping after the target, the insert point is one past it. When moving down, removing
    // the source first shifts later items up by one. For example, from 1 onto target 3 with
    // insertBefore false gives 4, then 3.
    if (!insertBefore)
    {
      toIndex++;
    }
    if (fromIndex < toIndex)
    {
      toIndex--;
    }

    var command = new LpReorderSectionCommand(fromIndex, toIndex, source.Label);
    _undoRedo.Execute(command, _doc);
    NotifyDocumentChanged();
    // This method is called from JavaScript, so the re-render is sent through the component's
    // dispatcher.
    InvokeAsync(StateHasChanged);
  }

  private void ReorderSections()
  {
    for (var i = 0; i < _doc.Sections.Count; i++)
    {
      _doc.Sections[i].Order = i;
    }
  }

  private void OnTemplateSelected(ChangeEventArgs e)
  {
    var templateId = e.Value?.ToString();
    if (string.IsNullOrEmpty(templateId))
    {
      return;
    }
    if (HasUnsavedTemplateContent())
    {
      _pendingTemplateId = templateId;
      _showTemplateConfirm = true;
      return;
    }
    ApplyTemplateById(templateId);
  }

  private bool HasUnsavedTemplateContent()
  {
    // Content in any tab counts, not just the active one.
    return _tabs.Any(t => t.Document.Sections.Count > 0);
  }

  /// <summary>
  /// The pending id is taken and cleared before any await, so a second close cannot apply it again.
  /// </summary>
  private async Task OnTemplateConfirmClosed(RennedexDialogueResult result)
  {
    var pending = _pendingTemplateId;
    _pendingTemplateId = null;
    if (string.IsNullOrEmpty(pending))
    {
      return;
    }
    // Yes saves and then applies. No applies without saving. Any other close reason drops the
    // template change.
    if (result.Reason == RennedexDialogueCloseReason.Yes)
    {
      await SaveIsal(false);
      ApplyTemplateById(pending);
    }
    else if (result.Reason == RennedexDialogueCloseReason.No)
    {
      ApplyTemplateById(pending);
    }
  }

  // ===== Clone-with-AI =====

  private void OpenCloneWithAi()
  {
    _showFileMenu = false;
    _showTemplateMenu = false;
    _showHelpMenu = false;
    _cloneWithAiPhase = CloneWithAiPhase.Input;
    _cloneUrl = "";
    _cloneAnalysisResult = null;
    _cloneFetchResult = null;
    _cloneSelectedAnswers.Clear();
    _cloneChosenTemplateId = "";
    _cloneErrorMessage = null;
    // Popup templates, and templates with no sections of their own, are never offered as clone targets.
    _cloneTemplateChoices = _templates.Where(t => t.Behavior != LandingPageBehavior.Popup && t.Sections.Count > 0).Select(t => t.Id).ToList();
    _showCloneWithAiDialog = true;
  }

  private async Task OnCloneKeyActivated((string RequestId, string Feature) a)
  {
    _cloneWithAiPhase = CloneWithAiPhase.Input;
    await Task.Yield();
    StateHasChanged();
  }

  private void OnCloneTemplateChanged(string newId)
  {
    _cloneChosenTemplateId = newId ?? "";
  }

  /// <summary>
  /// Cancel closes the dialog and resets it. Other non-Yes reasons leave everything as it is. Yes
  /// advances from the current phase, and busy or NoKey phases just keep the dialog open.
  /// </summary>
  private async Task OnCloneWithAiClosed(RennedexDialogueResult result)
  {
    if (result.Reason == RennedexDialogueCloseReason.Cancel)
    {
      _cloneWithAiPhase = CloneWithAiPhase.Input;
      _showCloneWithAiDialog = false;
      return;
    }
    if (result.Reason != RennedexDialogueCloseReason.Yes)
    {
      return;
    }
    switch (_cloneWithAiPhase)
    {
      case CloneWithAiPhase.Input:
        await AdvanceFromInputAsync();
        break;
      case CloneWithAiPhase.Review:
        await AdvanceFromReviewAsync();
        break;
      case CloneWithAiPhase.Error:
        await RetryFromErrorAsync();
        break;
      default:
        _showCloneWithAiDialog = true;
        break;
    }
  }

  private async Task AdvanceFromInputAsync()
  {
    _cloneErrorMessage = null;
    // Invisible characters are stripped before validation so that a pasted URL carrying them still
    // parses. Only absolute http and https URLs get past this check.
    _cloneUrl = AsciiSanitizer.StripInvisibles(_cloneUrl);
    if (string.IsNullOrWhiteSpace(_cloneUrl)
        || !Uri.TryCreate(_cloneUrl, UriKind.Absolute, out var uriCheck)
        || (uriCheck.Scheme != Uri.UriSchemeHttps && uriCheck.Scheme != Uri.UriSchemeHttp))
    {
      _cloneErrorMessage = L("LandingPage_CloneWithAi_ErrorBadUrl", "Enter a valid http(s) URL.");
      _cloneErrorRetryFrom = CloneWithAiPhase.Input;
      _cloneWithAiPhase = CloneWithAiPhase.Error;
      _showCloneWithAiDialog = true;
      return;
    }

    // The AI key is resolved before anything is fetched, so no network request is made when no
    // text client is available.
    var resolution = await AiKeyResolver.ResolveAsync(
      Services,
      JS,
      AiKeys,
      RennedexAppState?.AiVendorKeys,
      AiCapabilities.Text,
      L);
    if (resolution.TextClient == null)
    {
      _cloneWithAiPhase = CloneWithAiPhase.NoKey;
      _showCloneWithAiDialog = true;
      StateHasChanged();
      return;
    }

    _cloneWithAiPhase = CloneWithAiPhase.Fetching;
    _showCloneWithAiDialog = true;
    StateHasChanged();

    if (CloneFetcher == null)
    {
      _cloneErrorMessage = L("LandingPage_CloneWithAi_ErrorFetcherMissing", "URL fetcher is not configured on this host.");
      _cloneErrorRetryFrom = CloneWithAiPhase.Input;
      _cloneWithAiPhase = CloneWithAiPhase.Error;
      return;
    }
    try
    {
      _cloneFetchResult = await CloneFetcher.FetchAsync(_cloneUrl);
    }
    catch
    {
      _cloneErrorMessage = L("LandingPage_CloneWithAi_ErrorFetch", "Could not fetch the URL.");
      _cloneErrorRetryFrom = CloneWithAiPhase.Input;
      _cloneWithAiPhase = CloneWithAiPhase.Error;
      return;
    }
    // A result that is not Ok shows the fetcher's own message when it gives one. The generic text
    // is used only when there is none.
    if (_cloneFetchResult == null || !_cloneFetchResult.Ok)
    {
      _cloneErrorMessage = _cloneFetchResult?.ErrorMessage ?? L("LandingPage_CloneWithAi_ErrorFetch", "Could not fetch the URL.");
      _cloneErrorRetryFrom = CloneWithAiPhase.Input;
      _cloneWithAiPhase = CloneWithAiPhase.Error;
      return;
    }

    _cloneWithAiPhase = CloneWithAiPhase.Analyzing;
    StateHasChanged();
    try
    {
      _cloneAnalysisResult = await AnalyzeAsync(resolution.TextClient, _cloneFetchResult);
    }
    catch (Exception ex)
    {
      _cloneErrorMessage = ex.Message;
      _cloneErrorRetryFrom = CloneWithAiPhase.Analyzing;
      _cloneWithAiPhase = CloneWithAiPhase.Error;
      return;
    }
    // AnalyzeAsync may already have set a more specific message before returning null. That
    // message is kept, and the generic one is used only when it is unset.
    if (_cloneAnalysisResult == null)
    {
      if (_cloneErrorMessage == null)
      {
        _cloneErrorMessage = L("LandingPage_CloneWithAi_ErrorAnalyze", "The AI could not analyze the page.");
      }
      _cloneErrorRetryFrom = CloneWithAiPhase.Analyzing;
      _cloneWithAiPhase = CloneWithAiPhase.Error;
      return;
    }

    // A suggested id outside the allowed choices falls back to the first choice, or to an empty
    // string when there are no choices. Earlier answers are cleared because the questions are new.
    _cloneChosenTemplateId = _cloneTemplateChoices.Contains(_cloneAnalysisResult.SuggestedTemplateId)
      ? _cloneAnalysisResult.SuggestedTemplateId
      : (_cloneTemplateChoices.FirstOrDefault() ?? "");
    _cloneSelectedAnswers.Clear();
    _cloneWithAiPhase = CloneWithAiPhase.Review;
  }

  private async Task AdvanceFromReviewAsync()
  {
    if (_cloneAnalysisResult == null || _cloneFetchResult == null)
    {
      return;
    }
    if (!AllClarifyingQuestionsAnswered())
    {
      _showCloneWithAiDialog = true;
      return;
    }
    _cloneErrorMessage = null;
    var template = _templates.FirstOrDefault(t => t.Id == _cloneChosenTemplateId);
    if (template == null)
    {
      _cloneErrorMessage = L("LandingPage_CloneWithAi_ErrorTemplateMissing", "The chosen template no longer exists.");
      _cloneErrorRetryFrom = CloneWithAiPhase.Review;
      _cloneWithAiPhase = CloneWithAiPhase.Error;
      return;
    }

    var resolution = await AiKeyResolver.ResolveAsync(
      Services,
      JS,
      AiKeys,
      RennedexAppState?.AiVendorKeys,
      AiCapabilities.Text,
      L);
    if (resolution.TextClient == null)
    {
      _cloneWithAiPhase = CloneWithAiPhase.NoKey;
      _showCloneWithAiDialog = true;
      return;
    }

    _cloneWithAiPhase = CloneWithAiPhase.Generating;
    _showCloneWithAiDialog = true;
    StateHasChanged();

    List<LandingPageSection>? sections;
    try
    {
      sections = await GenerateAsync(resolution.TextClient, _cloneFetchResult, template, _cloneAnalysisResult, _cloneSelectedAnswers);
    }
    catch (Exception ex)
    {
      _cloneErrorMessage = ex.Message;
      _cloneErrorRetryFrom = CloneWithAiPhase.Generating;
      _cloneWithAiPhase = CloneWithAiPhase.Error;
      return;
    }
    if (sections == null || sections.Count == 0)
    {
      if (_cloneErrorMessage == null)
      {
        _cloneErrorMessage = L("LandingPage_CloneWithAi_ErrorGenerate", "The AI could not generate sections.");
      }
      _cloneErrorRetryFrom = CloneWithAiPhase.Generating;
      _cloneWithAiPhase = CloneWithAiPhase.Error;
      return;
    }

    // Every section and sub-component gets a fresh id so the document never holds ids copied from
    // the template schema. Two passes are needed because a child can come before its parent in the
    // list. Parent ids that are not in the map are left unchanged.
    foreach (var section in sections)
    {
      section.Id = Guid.NewGuid().ToString("N");
      // The map is built per section, so a parent reference resolves only to a sub-component in
      // the same section.
      var newSubIdsByOldId = new Dictionary<string, string>(StringComparer.Ordinal);
      foreach (var sc in section.SubComponents)
      {
        var newSubId = Guid.NewGuid().ToString("N");
        newSubIdsByOldId[sc.Id] = newSubId;
        sc.Id = newSubId;
      }
      foreach (var sc in section.SubComponents)
      {
        if (sc.ParentSubComponentId != null && newSubIdsByOldId.TryGetValue(sc.ParentSubComponentId, out var mappedParent))
        {
          sc.ParentSubComponentId = mappedParent;
        }
      }
    }

    // The replacement goes through the undo stack, so the whole cloned page can be undone in one
    // step.
    var command = new LpReplaceDocumentCommand(
      L("LandingPage_CloneWithAi_UndoDescription", "Clone from URL"),
      _doc,
      sections,
      template.Id);
    _undoRedo.Execute(command, _doc);
    NotifyDocumentChanged();
    _showCloneWithAiDialog = false;
    _cloneWithAiPhase = CloneWithAiPhase.Input;
  }

  /// <summary>
  /// A retry after analysis fails runs the input step again, which fetches the URL a second time.
  /// Review is not handled here, so a missing-template error returns to Input.
  /// </summary>
  private async Task RetryFromErrorAsync()
  {
    _cloneErrorMessage = null;
    switch (_cloneErrorRetryFrom)
    {
      case CloneWithAiPhase.Input:
        _cloneWithAiPhase = CloneWithAiPhase.Input;
        _showCloneWithAiDialog = true;
        break;
      case CloneWithAiPhase.Analyzing:
        if (_cloneFetchResult == null)
        {
          _cloneWithAiPhase = CloneWithAiPhase.Input;
          _showCloneWithAiDialog = true;
        }
        else
        {
          await AdvanceFromInputAsync();
        }
        break;
      // The phase is set to Review first, so that if AdvanceFromReviewAsync stops on unanswered
      // questions the dialog shows the questions.
      case CloneWithAiPhase.Generating:
        _cloneWithAiPhase = CloneWithAiPhase.Review;
        _showCloneWithAiDialog = true;
        await AdvanceFromReviewAsync();
        break;
      default:
        _cloneWithAiPhase = CloneWithAiPhase.Input;
        _showCloneWithAiDialog = true;
        break;
    }
  }

  /// <summary>
  /// The order is the app's culture state, then the thread UI culture, then "en-GB". The UI culture
  /// name is empty for the invariant culture.
  /// </summary>
  private string ResolveActiveCulture()
  {
    var c = CultureState?.CurrentCulture;
    if (!string.IsNullOrWhiteSpace(c))
    {
      return c!;
    }
    var ui = System.Globalization.CultureInfo.CurrentUICulture.Name;
    if (!string.IsNullOrWhiteSpace(ui))
    {
      return ui;
    }
    return "en-GB";
  }

  /// <summary>
  /// The catalogue uses the same non-popup filter as _cloneTemplateChoices, so the ids the model
  /// sees match the ids ValidateAnalysis accepts. Empty section labels are left out.
  /// </summary>
  private List<CloneTemplateCatalogEntry> BuildCloneTemplateCatalog()
  {
    var list = new List<CloneTemplateCatalogEntry>();
    foreach (var t in _templates.Where(t => t.Behavior != LandingPageBehavior.Popup && t.Sections.Count > 0))
    {
      var sectionLabels = t.Sections
        .Select(s => s.Label ?? string.Empty)
        .Where(s => !string.IsNullOrEmpty(s))
        .ToList();
      list.Add(new CloneTemplateCatalogEntry(t.Id, t.Name, t.Description ?? string.Empty, sectionLabels));
    }
    return list;
  }

  private async Task<CloneWithAiAnalysis?> AnalyzeAsync(ITextAiClient textClient, LandingPageCloneFetchResult fetch)
  {
    var language = ResolveActiveCulture();
    var catalog = BuildCloneTemplateCatalog();
    var catalogJson = JsonSerializer.Serialize(catalog, _cloneJsonOpts);
    var fetchJson = JsonSerializer.Serialize(fetch, _cloneJsonOpts);

    // Only this first literal is interpolated, so its braces are doubled. The JSON pieces are
    // added by concatenation, so braces inside them are never treated as holes.
    var prompt = $@"You are a landing-page design analyst working inside the Rennedex.PowerTools.Blazor editor.
Given a URL's extracted content and a catalogue of available templates, choose
the best-fit template and decide whether any short clarifying questions would
meaningfully improve the final page.

Output STRICTLY a single JSON object with this exact shape — no prose, no
markdown, no code fences, nothing outside the braces:

{{
  ""suggestedTemplateId"": ""<template id from the catalogue>"",
  ""rationale"": ""<one or two sentences in the target language>"",
  ""clarifyingQuestions"": [
    {{
      ""id"": ""<short snake_case ascii id, unique within the array>"",
      ""text"": ""<question in the target language>"",
      ""options"": [
        {{ ""id"": ""<short snake_case ascii id, unique within this question>"",
          ""text"": ""<answer in the target language>"" }}
      ]
    }}
  ]
}}

Hard rules:
- Emit 0, 1, 2, or 3 clarifying questions. NEVER more than 3. Emit 0 when the
  source page is unambiguous about its purpose, audience, and tone.
- Each question has BETWEEN 2 AND 4 options. Every option must be a complete,
  selectable answer phrased in the target language. Never include ""Other"",
  ""Custom"", ""Free text"", or any catch-all.
- suggestedTemplateId MUST exactly match one of the catalogue ids you are
  given. Do not invent ids.
- Question ids and option ids must use snake_case ASCII and be unique within
  their parent.

" + CloneWithAiPrompts.BuildLanguageInstruction(language) + @"

--- Templates available (catalogue):
" + catalogJson + @"

--- Source page (extracted from URL):
" + fetchJson + @"

--- Output: a single JSON object matching the contract above. No commentary. No code fences.";

    // An oversized prompt returns null without calling the model and without setting a message, so
    // the caller shows the generic analysis error.
    if (prompt.Length > CloneWithAiMaxPromptChars)
    {
      return null;
    }

    AiResult<string> r;
    try
    {
      r = await textClient.GenerateAsync(prompt, new AiCallOptions(MaxTokens: CloneAnalyzeMaxTokens));
    }
    catch (Exception ex)
    {
      _cloneErrorMessage = ex.Message;
      return null;
    }
    if (!r.IsSuccess)
    {
      _cloneErrorMessage = r.Message ?? r.ErrorKind.ToString();
      return null;
    }
    if (string.IsNullOrWhiteSpace(r.Value))
    {
      return null;
    }

    // Code fences are removed and the outermost object is cut out, because replies may wrap the
    // JSON in extra text. Invalid JSON gives null, not an exception.
    var stripped = CloneWithAiPrompts.StripCodeFences(r.Value);
    var json = CloneWithAiPrompts.ExtractJsonBlock(stripped, '{', '}');
    CloneWithAiAnalysis? parsed;
    try
    {
      parsed = JsonSerializer.Deserialize<CloneWithAiAnalysis>(json, _cloneJsonOpts);
    }
    catch
    {
      return null;
    }
    if (parsed == null)
    {
      return null;
    }
    return ValidateAnalysis(parsed);
  }

  // Clamp to ≤ 3 questions, drop empty/duplicate options, and fall back to a
  // valid template id when the model invents one.
  private CloneWithAiAnalysis ValidateAnalysis(CloneWithAiAnalysis raw)
  {
    var chosenId = raw.SuggestedTemplateId ?? string.Empty;
    if (!_cloneTemplateChoices.Contains(chosenId))
    {
      chosenId = _cloneTemplateChoices.FirstOrDefault() ?? string.Empty;
    }

    var cleanQuestions = new List<ClarifyingQuestion>();
    // Take(3) runs before the filtering, so a question that is dropped is not replaced by a later
    // one.
    foreach (var q in raw.ClarifyingQuestions.Take(3))
    {
      if (string.IsNullOrWhiteSpace(q.Id) || string.IsNullOrWhiteSpace(q.Text))
      {
        continue;
      }
      // Duplicate option ids keep their first occurrence, and the cap of 4 is applied after
      // de-duplication. A question with fewer than two usable options is removed.
      var cleanOptions = q.Options
        .Where(o => !string.IsNullOrWhiteSpace(o.Id) && !string.IsNullOrWhiteSpace(o.Text))
        .GroupBy(o => o.Id, StringComparer.Ordinal)
        .Select(g => g.First())
        .Take(4)
        .ToList();
      if (cleanOptions.Count < 2)
      {
        continue;
      }
      cleanQuestions.Add(new ClarifyingQuestion(q.Id, q.Text, cleanOptions));
    }

    return new CloneWithAiAnalysis(chosenId, raw.Rationale ?? string.Empty, cleanQuestions);
  }

  private async Task<List<LandingPageSection>?> GenerateAsync(
    ITextAiClient textClient,
    LandingPageCloneFetchResult fetch,
    LandingPageTemplate template,
    CloneWithAiAnalysis analysis,
    IReadOnlyDictionary<string, string> answers)
  {
    var language = ResolveActiveCulture();
    var templateJson = JsonSerializer.Serialize(template.Sections, _cloneJsonOpts);
    var fetchJson = JsonSerializer.Serialize(fetch, _cloneJsonOpts);
    // Only questions that have an answer are sent. The answer text is looked up by option id, and
    // the raw id is sent when no option matches. For example, an answer of "formal" becomes that
    // option's text.
    var answersList = analysis.ClarifyingQuestions
      .Where(q => answers.ContainsKey(q.Id))
      .Select(q => new
      {
        questionId = q.Id,
        question = q.Text,
        answerId = answers[q.Id],
        answer = q.Options.FirstOrDefault(o => o.Id == answers[q.Id])?.Text ?? answers[q.Id]
      })
      .ToList();
    var answersJson = JsonSerializer.Serialize(answersList, _cloneJsonOpts);

    var prompt = $@"You are generating a landing-page document for the Rennedex.PowerTools.Blazor editor.
You will receive a template schema (the EXACT JSON shape you must mirror),
a structured summary extracted from a source URL, and the user's answers
to the clarifying questions you asked earlier.

Produce a single JSON array of LandingPageSection objects matching the
template's shape. No prose, no markdown, no code fences — only the array.

Hard rules:
- Mirror the schema EXACTLY: same section types, same sub-component types,
  same field keys, same nesting. You may freely change field values.
- All user-visible text (titles, copy, button labels, alt text, link text)
  MUST be written in the target language.
- Field keys, type names, ids, and any structural string stay in English —
  the editor uses them as machine identifiers.
- Drop seed placeholder copy from the schema and fill with content derived
  from the source URL plus the user's answers.
- Generate complete sections — every section must contain at least one
  populated text-bearing field.
- Do not hallucinate brand names, contact info, prices, or factual claims
  that are not present in the source extract.

" + CloneWithAiPrompts.BuildLanguageInstruction(language) + @"

--- Template schema (return a JSON array of sections matching this exact shape; replace seed values, keep keys/types/ids unchanged):
" + templateJson + @"

--- Source page (extracted from URL):
" + fetchJson + @"

--- User's answers to the clarifying questions:
" + answersJson + @"

--- Output: a single JSON array of LandingPageSection objects. No commentary. No code fences.";

    if (prompt.Length > CloneWithAiMaxPromptChars)
    {
      return null;
    }

    AiResult<string> r;
    try
    {
      r = await textClient.GenerateAsync(prompt, new AiCallOptions(MaxTokens: CloneGenerateMaxTokens));
    }
    catch (Exception ex)
    {
      _cloneErrorMessage = ex.Message;
      return null;
    }
    if (!r.IsSuccess)
    {
      _cloneErrorMessage = r.Message ?? r.ErrorKind.ToString();
      return null;
    }
    if (string.IsNullOrWhiteSpace(r.Value))
    {
      return null;
    }

    var stripped = CloneWithAiPrompts.StripCodeFences(r.Value);
    // Here the outermost array is extracted, not an object. An empty array counts as failure.
    var json = CloneWithAiPrompts.ExtractJsonBlock(stripped, '[', ']');

    List<LandingPageSection>? parsed;
    try
    {
      parsed = JsonSerializer.Deserialize<List<LandingPageSection>>(json, _cloneJsonOpts);
    }
    catch
    {
      return null;
    }
    if (parsed == null || parsed.Count == 0)
    {
      return null;
    }
    return parsed;
  }
}
