/*
 * Renders the contracts page. For each contract in the injected StateService it writes a panel
 * with the contract data and marks any blank required field. Billing periods and day-value periods
 * appear as radio rows the user can select, followed by two date pickers and a read button. A
 * running contractIndex links each panel's element ids, radio names and JavaScript calls, and it
 * is the index posted to the server when a reading starts. Inline scripts fill a page-wide
 * selectedBillingPeriods array, which the functions in the trailing script read and update.
 * Warnings about missing XML documentation are turned off for the whole file and restored after
 * the namespace.
 */
#pragma warning disable 1591

namespace AspNetCore
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::System.Diagnostics;
    using global::TRuDI.Backend.Utils;
    using global::TRuDI.HanAdapter.Interface;
    using global::TRuDI.Models;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;

    /// <summary>
    /// Razor page whose model type is dynamic, but the model is never read. All content comes from
    /// StateService, and ExecuteAsync writes the whole page in one pass.
    /// </summary>
    public class _Views_Contracts_Index_cshtml : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// Context of the form tag helper being processed. Begin sets it before each contract's
        /// form, and it is replaced with the value End returns once that form has been written.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext = null;
        /// <summary>
        /// Runs the tag helpers that have been added to an execution context. One instance serves
        /// every form on the page.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer = null;
        /// <summary>
        /// Backing field for the scope manager below. It stays null until the first form is
        /// rendered.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Creates the scope manager on first use and hands it the page's
        /// StartTagHelperWritingScope and EndTagHelperWritingScope. Output written inside a form
        /// body is therefore captured as the tag helper's content instead of going straight to the
        /// page. Every Begin/End pair in ExecuteAsync goes through this single instance.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// A new FormTagHelper is created through CreateTagHelper for each contract's form and
        /// added to that form's execution context. The field only holds the latest one.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        /// <summary>
        /// Paired with the form helper above. Both are added to the same context before RunAsync,
        /// so they process the same form element.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Output order matters here. The array script comes first, then one panel per contract,
        /// then the empty-list panel, then the shared functions. Per-contract scripts assign into
        /// the array as they are parsed, and their ready handlers call functions that are only
        /// defined in the final script block.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            // Puts the page title into ViewData under the key Title. Nothing else in this page
            // reads it.
            ViewData["Title"] = "Verträge";
            
    // Zero-based position of the contract being rendered. It is incremented only at the end of
    // each loop pass, so the first contract is 0 and the second is 1. It appears in picker ids,
    // tab ids, radio names and every JavaScript call, so any change to the numbering must keep all
    // of these in step.
    int contractIndex = 0;

            BeginContext(220, 81, true);
            // Declares the array before any contract panel. Each panel's inline script assigns
            // selectedBillingPeriods[contractIndex] while the page is parsed, and those
            // assignments would fail if the array did not exist yet.
            WriteLiteral("\n<script type=\"text/javascript\">\n    var selectedBillingPeriods = [];\n</script>\n\n");
            EndContext();
     // Contracts are rendered in the enumeration order of StateService.Contracts. That order also
     // decides each contract's contractIndex, and the same index is later sent to the readout
     // endpoints.
     foreach (var entry in StateService.Contracts)
    {
        // Records whether any required contract field is missing. Its only effect is the disabled
        // attribute on the read button. Example: a blank SupplierId still renders the rest of the
        // panel, but shows an error cell and makes the button inert.
        var hasErrors = false;

            BeginContext(381, 39, true);
            WriteLiteral("    <div class=\"panel panel-primary\">\n\n");
            EndContext();
         // A null, empty or whitespace-only MeteringPointId replaces the panel heading with an
         // error line and sets hasErrors. Write HTML-encodes the id when it is present.
         if (!string.IsNullOrWhiteSpace(entry.Contract.MeteringPointId))
        {

            BeginContext(501, 52, true);
            WriteLiteral("            <div class=\"panel-heading\">Messlokation ");
            EndContext();
            BeginContext(554, 28, false);
                                               Write(entry.Contract.MeteringPointId);
            EndContext();
            BeginContext(582, 7, true);
            WriteLiteral("</div>\n");
            EndContext();
        }
        else
        {
            hasErrors = true;

            BeginContext(657, 87, true);
            WriteLiteral("            <div class=\"error\">Messlokation: (Parameterierung nicht vollständig)</div>\n");
            EndContext();
        }

            BeginContext(754, 137, true);
            WriteLiteral("        <div class=\"panel-body\">\n\n            <table class=\"table\">\n\n                <tr>\n                    <th>Tarifbezeichnung</th>\n\n");
            EndContext();
                     // TafName, ConsumerId and SupplierId follow the same rule: show the value, or
                     // show the shared error cell text and set hasErrors. Whitespace-only values
                     // count as missing.
                     if (!string.IsNullOrWhiteSpace(entry.Contract.TafName))
                    {

            BeginContext(988, 28, true);
            WriteLiteral("                        <td>");
            EndContext();
            BeginContext(1017, 20, false);
                       Write(entry.Contract.TafName);
            EndContext();
            BeginContext(1037, 6, true);
            WriteLiteral("</td>\n");
            EndContext();
                    }
                    else
                    {
                        hasErrors = true;

            BeginContext(1159, 106, true);
            WriteLiteral("                        <td class=\"error\">Parameterierung des Smart Meter Gateways nicht vollständig</td>\n");
            EndContext();
                    }

            BeginContext(1287, 108, true);
            WriteLiteral("                </tr>\n\n                <tr>\n                    <th>Energieart</th>\n                    <td>");
            EndContext();
            BeginContext(1396, 24, false);
                   // The energy type and the friendly TAF name are written without any check, so
                   // they never set hasErrors.
                   Write(entry.Contract.GetMedium());
            EndContext();
            BeginContext(1420, 123, true);
            WriteLiteral("</td>\n                </tr>\n\n                <tr>\n                    <th>Tarifanwendungsfall</th>\n                    <td>");
            EndContext();
            BeginContext(1544, 38, false);
                   // TafToFriendlyName is applied to TafId, the same field that later decides
                   // between the Taf7 and the standard reading controls.
                   Write(entry.Contract.TafId.TafToFriendlyName());
            EndContext();
            BeginContext(1582, 29, true);
            WriteLiteral("</td>\n                </tr>\n\n");
            EndContext();
                 // The description is optional. When it is blank the whole row is left out, and
                 // unlike the fields above it never sets hasErrors.
                 if (!string.IsNullOrWhiteSpace(entry.Contract.Description))
                {


            BeginContext(1704, 99, true);
            WriteLiteral("                    <tr>\n                        <th>Beschreibung</th>\n                        <td>");
            EndContext();
            BeginContext(1804, 24, false);
                       Write(entry.Contract.Description);
            EndContext();
            BeginContext(1828, 32, true);
            WriteLiteral("</td>\n                    </tr>\n");
            EndContext();
                }

            BeginContext(1878, 66, true);
            WriteLiteral("\n                <tr>\n                    <th>ID des Kunden</th>\n\n");
            EndContext();
                     if (!string.IsNullOrWhiteSpace(entry.Contract.ConsumerId))
                    {


            BeginContext(2044, 28, true);
            WriteLiteral("                        <td>");
            EndContext();
            BeginContext(2073, 23, false);
                       Write(entry.Contract.ConsumerId);
            EndContext();
            BeginContext(2096, 6, true);
            WriteLiteral("</td>\n");
            EndContext();
                    }
                    else
                    {
                        hasErrors = true;

            BeginContext(2218, 106, true);
            WriteLiteral("                        <td class=\"error\">Parameterierung des Smart Meter Gateways nicht vollständig</td>\n");
            EndContext();
                    }

            BeginContext(2346, 98, true);
            WriteLiteral("                </tr>\n\n                <tr>\n                    <th>ID des Rechnungsstellers</th>\n");
            EndContext();
                     if (!string.IsNullOrWhiteSpace(entry.Contract.SupplierId))
                    {


            BeginContext(2544, 28, true);
            WriteLiteral("                        <td>");
            EndContext();
            BeginContext(2573, 23, false);
                       Write(entry.Contract.SupplierId);
            EndContext();
            BeginContext(2596, 6, true);
            WriteLiteral("</td>\n");
            EndContext();
                    }
                    else
                    {
                        hasErrors = true;

            BeginContext(2718, 106, true);
            WriteLiteral("                        <td class=\"error\">Parameterierung des Smart Meter Gateways nicht vollständig</td>\n");
            EndContext();
                    }

            BeginContext(2846, 112, true);
            WriteLiteral("                </tr>\n\n                <tr>\n                    <th>Vertragsbeginn</th>\n                    <td>");
            EndContext();
            BeginContext(2959, 37, false);
                   // Begin and End are shown through ToFormatedString, while the pickers and
                   // JavaScript calls further down use ISO 8601 strings for the same values.
                   Write(entry.Contract.Begin.ToFormatedString());
            EndContext();
            BeginContext(2996, 116, true);
            WriteLiteral("</td>\n                </tr>\n\n                <tr>\n                    <th>Vertragsende</th>\n                    <td>");
            EndContext();
            BeginContext(3113, 35, false);
                   Write(entry.Contract.End.ToFormatedString());
            EndContext();
            BeginContext(3148, 133, true);
            WriteLiteral("</td>\n                </tr>\n\n                <tr>\n                    <th>\n                        Zähler\n                    </th>\n\n");
            EndContext();
                     // A null Meters list and an empty one are both treated as missing
                     // configuration. Otherwise all meters share one cell, each written through
                     // ToFormattedDeviceId and followed by a line break.
                     if (entry.Contract.Meters == null || entry.Contract.Meters.Count == 0)
                    {
                        hasErrors = true;


            BeginContext(3438, 106, true);
            WriteLiteral("                        <td class=\"error\">Parameterierung des Smart Meter Gateways nicht vollständig</td>\n");
            EndContext();
                    }
                    else
                    {

            BeginContext(3613, 29, true);
            WriteLiteral("                        <td>\n");
            EndContext();
                             foreach (var meter in entry.Contract.Meters)
                            {

            BeginContext(3777, 27, false);
                           Write(meter.ToFormattedDeviceId());
            EndContext();
            BeginContext(3804, 7, true);
            WriteLiteral("<br />\n");
            EndContext();
                            }

            BeginContext(3841, 30, true);
            WriteLiteral("                        </td>\n");
            EndContext();
                    }

            BeginContext(3893, 45, true);
            WriteLiteral("                </tr>\n\n            </table>\n\n");
            EndContext();
             // The picker ids are built from contractIndex; for contract 2 they are dtp_start_2
             // and dtp_end_2. The markup, the per-contract script and the shared functions all use
             // them, and the shared functions rebuild them as "#dtp_start_" + contractIndex, so
             // the format must match in every place.
             var dtpStartId = $"dtp_start_{contractIndex}";
            var dtpEndId = $"dtp_end_{contractIndex}";

            // The null check comes before Count, so a null BillingPeriods list simply means no
            // billing-period tab content.
            var hasBillingPeriods = entry.Contract.BillingPeriods != null
                                     && entry.Contract.BillingPeriods.Count > 0;

            // The null-conditional on Taf6 makes a missing Taf6 produce null and therefore false.
            // The following && then guards the Count access.
            var hasDayValues = entry.Taf6?.BillingPeriods != null
                                && entry.Taf6.BillingPeriods.Count > 0;

            BeginContext(4314, 13, true);
            WriteLiteral("\n            ");
            EndContext();
            BeginContext(4327, 6526, false);
            // Opens the form tag helper scope. The async lambda is the form body. It is not run
            // here but when the helper's content is requested further down, which happens before
            // this loop pass ends. Its captured locals therefore still hold the current contract's
            // values.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "05a98bc1432c4abf8bd251409145d8d8", async() => {
                BeginContext(4333, 24, true);
                WriteLiteral("\n\n                <div>\n");
                EndContext();
                     // The tab strip appears only when at least one list has entries. Billing
                     // periods is the active tab, and each link's href and aria-controls point at
                     // the panel ids written below.
                     if (hasBillingPeriods || hasDayValues)
                    {


                BeginContext(4439, 119, true);
                WriteLiteral("                        <ul class=\"nav nav-tabs\">\n                            <li role=\"presentation\" class=\"active\"><a");
                EndContext();
                BeginWriteAttribute("href", " href='", 4558, "'", 4621, 1);
                // For contractIndex 2 this writes href='#tab_billingperiods_2'. The panel id below
                // must use the same format, or the tab shows nothing.
                WriteAttributeValue("", 4565, string.Format("#tab_billingperiods_{0}", contractIndex), 4565, 56, false);
                EndWriteAttribute();
                BeginWriteAttribute("aria-controls", " aria-controls='", 4622, "'", 4693, 1);
                WriteAttributeValue("", 4638, string.Format("tab_billingperiods_{0}", contractIndex), 4638, 55, false);
                EndWriteAttribute();
                BeginContext(4694, 122, true);
                WriteLiteral(" role=\"tab\" data-toggle=\"tab\">Abrechnungsperioden</a></li>\n                            <li role=\"presentation\" class=\"\"><a");
                EndContext();
                BeginWriteAttribute("href", " href='", 4816, "'", 4874, 1);
                WriteAttributeValue("", 4823, string.Format("#tab_dayvalues_{0}", contractIndex), 4823, 51, false);
                EndWriteAttribute();
                BeginWriteAttribute("aria-controls", " aria-controls='", 4875, "'", 4941, 1);
                WriteAttributeValue("", 4891, string.Format("tab_dayvalues_{0}", contractIndex), 4891, 50, false);
                EndWriteAttribute();
                BeginContext(4942, 80, true);
                WriteLiteral(" role=\"tab\" data-toggle=\"tab\">Tageswerte</a></li>\n                        </ul>\n");
                EndContext();
                    }

                BeginContext(5044, 48, true);
                WriteLiteral("\n                    <div class=\"tab-content\">\n\n");
                EndContext();
                         // The billing-period panel is written only when there are periods. It
                         // carries the active class, so it is the one shown first.
                         if (hasBillingPeriods)
                        {
                            // Counts rows in display order, not positions in the stored list. Rows
                            // are sorted by Begin descending, so index 0 is the period with the
                            // latest Begin. Any reader of the posted billingPeriodIndex has to use
                            // the same ordering.
                            var billingPeriodIdx = 0;


                        BeginContext(5223, 120, true);
                        // While the page is being parsed, this marks row 0 in BP mode as this
                        // contract's initial selection, matching the radio that gets checked
                        // below.
                        WriteLiteral("                            <script type=\"text/javascript\">\n                                selectedBillingPeriods[");
                        EndContext();
                        BeginContext(5344, 13, false);
                                                      Write(contractIndex);
                        EndContext();
                        BeginContext(5357, 19, true);
                        WriteLiteral("] = { BillingPeriod: ");
                        EndContext();
                        BeginContext(5377, 18, false);
                                                                                      Write(billingPeriodIdx);
                        EndContext();
                        BeginContext(5395, 55, true);
                        WriteLiteral(", Mode: \"BP\" };\n                            </script>\n");
                        EndContext();
                        BeginContext(5451, 72, true);
                        WriteLiteral("                            <div role=\"tabpanel\" class=\"tab-pane active\"");
                        EndContext();
                        BeginWriteAttribute("id", " id=\"", 5523, "\"", 5583, 1);
                        WriteAttributeValue("", 5528, string.Format("tab_billingperiods_{0}", contractIndex), 5528, 55, false);
                        EndWriteAttribute();
                        BeginContext(5584, 583, true);
                        WriteLiteral(@">
                                <div style=""font-weight: bold; width:96%;"">
                                    <div class=""row"">
                                        <div class=""col-xs-1"">&nbsp;</div>
                                        <div class=""col-xs-3"">Von</div>
                                        <div class=""col-xs-3"">Bis</div>
                                        <div class=""col-xs-5"">Abgeschlossen</div>
                                    </div>
                                </div>
                                <div class=""table-container-fixed"">
");
                        EndContext();
                                     // OrderByDescending is a stable sort, so periods with equal
                                     // Begin keep their stored order. The counter therefore maps
                                     // each period to the same index every time the page is
                                     // rendered.
                                     foreach (var billingPeriod in entry.Contract.BillingPeriods.OrderByDescending((bp) => bp.Begin))
                                    {


                                    BeginContext(6328, 95, true);
                                    WriteLiteral("                                        <div class=\"row\" style=\"border-bottom: 1px solid #ddd;\"");
                                    EndContext();
                                    BeginWriteAttribute("id", " id=\"", 6423, "\"", 6491, 1);
                                    // The row id combines contract and row index with a _BP
                                    // suffix; for contract 0, row 3 it is 0_3_BP.
                                    WriteAttributeValue("", 6428, string.Format("{0}_{1}_BP", contractIndex, billingPeriodIdx), 6428, 63, false);
                                    EndWriteAttribute();
                                    BeginContext(6492, 160, true);
                                    WriteLiteral(@">


                                            <div class=""col-xs-1"">
                                                <input style=""height: 11px;"" type=""radio""");
                                    EndContext();
                                    BeginWriteAttribute("name", @"
                                                       name='", 6652, "'", 6750, 1);
                                    // The radio name is just the contract index, so every radio of
                                    // one contract, across both tabs, belongs to one group and
                                    // only one can be checked. The value combines contract and
                                    // row, for example 1_2.
                                    WriteAttributeValue("", 6714, string.Format("{0}", contractIndex), 6714, 36, false);
                                    EndWriteAttribute();
                                    BeginWriteAttribute("value", @"
                                                       value='", 6751, "'", 6874, 1);
                                    WriteAttributeValue("", 6814, string.Format("{0}_{1}", contractIndex, billingPeriodIdx), 6814, 60, false);
                                    EndWriteAttribute();
                                    BeginWriteAttribute("onclick", @"
                                                       onclick=""", 6875, "\"", 7091, 12);
                                    // The onclick handler is assembled from pieces. For contract
                                    // 1, row 2 it becomes selectBillingPeriod(1, 2, 'begin',
                                    // 'end', 'BP'), where both times are ISO 8601 strings.
                                    // Clicking therefore updates both the recorded selection and
                                    // the pickers.
                                    WriteAttributeValue("", 6940, "selectBillingPeriod(", 6940, 20, true);
                                    WriteAttributeValue("", 6960, contractIndex, 6960, 14, false);
                                    WriteAttributeValue("", 6974, ",", 6974, 1, true);
                                    WriteAttributeValue(" ", 6975, billingPeriodIdx, 6976, 19, false);
                                    WriteAttributeValue("", 6995, ",", 6995, 1, true);
                                    WriteAttributeValue(" ", 6996, "'", 6997, 2, true);
                                    WriteAttributeValue("", 6998, DateTimeExtensions.ToIso8601(billingPeriod.Begin), 6998, 25, false);
                                    WriteAttributeValue("", 7023, "',", 7023, 2, true);
                                    WriteAttributeValue(" ", 7025, "'", 7026, 2, true);
                                    // The end value is GetEndTimeOrNow of the period's End, passed
                                    // to RoundDown with 15 and then formatted as ISO 8601. It is
                                    // the same expression the ready handler uses, so clicking row
                                    // 0 reproduces the initial selection exactly.
                                    WriteAttributeValue("", 7027, DateTimeExtensions.ToIso8601(DateTimeExtensions.RoundDown(DateTimeExtensions.GetEndTimeOrNow(billingPeriod.End), 15)), 7027, 55, false);
                                    WriteAttributeValue("", 7082, "',", 7082, 2, true);
                                    WriteAttributeValue(" ", 7084, "'BP');", 7085, 7, true);
                                    EndWriteAttribute();
                                    BeginContext(7092, 56, true);
                                    WriteLiteral("\n                                                       ");
                                    EndContext();
                                    BeginContext(7150, 40, false);
                                                          // Only the first row is pre-checked. This matches
                                                          // both the initial array assignment and the
                                                          // selectBillingPeriod call issued by the ready
                                                          // handler.
                                                          Write(billingPeriodIdx == 0 ? "checked" : "");
                                    EndContext();
                                    BeginContext(7191, 119, true);
                                    WriteLiteral(">\n                                            </div>\n                                            <div class=\"col-xs-3\">");
                                    EndContext();
                                    BeginContext(7311, 31, false);
                                                             Write(billingPeriod.Begin.ToFormatedString());
                                    EndContext();
                                    BeginContext(7342, 73, true);
                                    WriteLiteral("</div>\n                                            <div class=\"col-xs-3\">");
                                    EndContext();
                                    BeginContext(7416, 29, false);
                                                             Write(billingPeriod.End.ToFormatedString());
                                    EndContext();
                                    BeginContext(7445, 73, true);
                                    WriteLiteral("</div>\n                                            <div class=\"col-xs-2\">");
                                    EndContext();
                                    BeginContext(7519, 24, false);
                                                             Write(billingPeriod.IsCompletedText());
                                    EndContext();
                                    BeginContext(7543, 55, true);
                                    WriteLiteral("</div>\n\n                                        </div>\n");
                                    EndContext();


                                        // Incremented after the row has been written, so the
                                        // onclick, id and value of each row share one index.
                                        billingPeriodIdx++;
                                    }

                                BeginContext(7698, 74, true);
                                WriteLiteral("                                </div>\n                            </div>\n");
                                EndContext();

                        }

                    BeginContext(7798, 1, true);
                    WriteLiteral("\n");
                    EndContext();
                         // Mirrors the billing-period panel, but reads entry.Taf6.BillingPeriods,
                         // records mode TAF6 and keeps its own counter starting at 0. A selection
                         // is identified by the pair of index and mode.
                         if (hasDayValues)
                        {
                            var dayValueIdx = 0;


                        BeginContext(7925, 120, true);
                        // When both lists exist, this script runs after the BP script and
                        // overwrites the contract's entry with TAF6 index 0. The ready handler
                        // later calls selectBillingPeriod in BP mode, which restores BP index 0.
                        // With day values only, TAF6 index 0 stays in place.
                        WriteLiteral("                            <script type=\"text/javascript\">\n                                selectedBillingPeriods[");
                        EndContext();
                        BeginContext(8046, 13, false);
                                                      Write(contractIndex);
                        EndContext();
                        BeginContext(8059, 19, true);
                        WriteLiteral("] = { BillingPeriod: ");
                        EndContext();
                        BeginContext(8079, 18, false);
                                                                                      Write(dayValueIdx);
                        EndContext();
                        BeginContext(8097, 57, true);
                        WriteLiteral(", Mode: \"TAF6\" };\n                            </script>\n");
                        EndContext();
                        BeginContext(8155, 65, true);
                        // This panel has no active class, so it stays hidden until its tab is
                        // chosen.
                        WriteLiteral("                            <div role=\"tabpanel\" class=\"tab-pane\"");
                        EndContext();
                        BeginWriteAttribute("id", " id=\"", 8220, "\"", 8275, 1);
                        WriteAttributeValue("", 8225, string.Format("tab_dayvalues_{0}", contractIndex), 8225, 50, false);
                        EndWriteAttribute();
                        BeginContext(8276, 583, true);
                        WriteLiteral(@">
                                <div style=""font-weight: bold; width:96%;"">
                                    <div class=""row"">
                                        <div class=""col-xs-1"">&nbsp;</div>
                                        <div class=""col-xs-3"">Von</div>
                                        <div class=""col-xs-3"">Bis</div>
                                        <div class=""col-xs-5"">Abgeschlossen</div>
                                    </div>
                                </div>
                                <div class=""table-container-fixed"">
");
                        EndContext();
                                     // Sorted the same way as the billing periods, so dayValueIdx
                                     // 0 is the day-value period with the latest Begin.
                                     foreach (var dayValuePeriod in entry.Taf6.BillingPeriods.OrderByDescending((bp) => bp.Begin))
                                    {


                                    BeginContext(9016, 95, true);
                                    WriteLiteral("                                        <div class=\"row\" style=\"border-bottom: 1px solid #ddd;\"");
                                    EndContext();
                                    BeginWriteAttribute("id", " id=\"", 9111, "\"", 9179, 1);
                                    WriteAttributeValue("", 9116, string.Format("{0}_{1}_BP", contractIndex, dayValueIdx), 9116, 63, false);
                                    EndWriteAttribute();
                                    BeginContext(9180, 158, true);
                                    WriteLiteral(@">
                                            <div class=""col-xs-1"">
                                                <input style=""height: 11px;"" type=""radio""");
                                    EndContext();
                                    BeginWriteAttribute("name", @"
                                                       name='", 9338, "'", 9436, 1);
                                    WriteAttributeValue("", 9400, string.Format("{0}", contractIndex), 9400, 36, false);
                                    EndWriteAttribute();
                                    BeginWriteAttribute("value", @"
                                                       value='", 9437, "'", 9560, 1);
                                    WriteAttributeValue("", 9500, string.Format("{0}_{1}", contractIndex, dayValueIdx), 9500, 60, false);
                                    EndWriteAttribute();
                                    BeginWriteAttribute("onclick", @"
                                                       onclick=""", 9561, "\"", 9779, 12);
                                    WriteAttributeValue("", 9626, "selectBillingPeriod(", 9626, 20, true);
                                    WriteAttributeValue("", 9646, contractIndex, 9646, 14, false);
                                    WriteAttributeValue("", 9660, ",", 9660, 1, true);
                                    // Here the index passed to selectBillingPeriod is dayValueIdx.
                                    // The posted billingPeriodIndex therefore refers to the Taf6
                                    // list whenever the mode is TAF6.
                                    WriteAttributeValue(" ", 9661, dayValueIdx, 9662, 19, false);
                                    WriteAttributeValue("", 9681, ",", 9681, 1, true);
                                    WriteAttributeValue(" ", 9682, "'", 9683, 2, true);
                                    WriteAttributeValue("", 9684, DateTimeExtensions.ToIso8601(dayValuePeriod.Begin), 9684, 25, false);
                                    WriteAttributeValue("", 9709, "',", 9709, 2, true);
                                    WriteAttributeValue(" ", 9711, "'", 9712, 2, true);
                                    WriteAttributeValue("", 9713, DateTimeExtensions.ToIso8601(DateTimeExtensions.RoundDown(DateTimeExtensions.GetEndTimeOrNow(dayValuePeriod.End), 15)), 9713, 55, false);
                                    WriteAttributeValue("", 9768, "',", 9768, 2, true);
                                    // The TAF6 mode string tells the selection, and later the
                                    // posted form, which of the two lists the index refers to.
                                    WriteAttributeValue(" ", 9770, "'TAF6');", 9771, 9, true);
                                    EndWriteAttribute();
                                    BeginContext(9780, 119, true);
                                    WriteLiteral(">\n                                            </div>\n                                            <div class=\"col-xs-3\">");
                                    EndContext();
                                    BeginContext(9900, 31, false);
                                                             Write(dayValuePeriod.Begin.ToFormatedString());
                                    EndContext();
                                    BeginContext(9931, 73, true);
                                    WriteLiteral("</div>\n                                            <div class=\"col-xs-3\">");
                                    EndContext();
                                    BeginContext(10005, 29, false);
                                                             Write(dayValuePeriod.End.ToFormatedString());
                                    EndContext();
                                    BeginContext(10034, 73, true);
                                    WriteLiteral("</div>\n                                            <div class=\"col-xs-2\">");
                                    EndContext();
                                    BeginContext(10108, 24, false);
                                                             Write(dayValuePeriod.IsCompletedText());
                                    EndContext();
                                    BeginContext(10132, 54, true);
                                    WriteLiteral("</div>\n                                        </div>\n");
                                    EndContext();

                                        dayValueIdx++;
                                    }

                                BeginContext(10286, 74, true);
                                WriteLiteral("                                </div>\n                            </div>\n");
                                EndContext();

                        }
                        else
                        {
                        // With no day values, a placeholder panel is still written under the same
                        // tab_dayvalues id, so the day-values tab link has a target and shows a
                        // message.
                        BeginContext(10441, 65, true);
                        WriteLiteral("                            <div role=\"tabpanel\" class=\"tab-pane\"");
                        EndContext();
                        BeginWriteAttribute("id", " id=\"", 10506, "\"", 10561, 1);
                        WriteAttributeValue("", 10511, string.Format("tab_dayvalues_{0}", contractIndex), 10511, 50, false);
                        EndWriteAttribute();
                        BeginContext(10562, 193, true);
                        WriteLiteral(@">
                                <div>
                                    <p>Es sind keine Tageswerte vorhanden.</p>
                                </div>
                            </div>
");
                        EndContext();


                        }

                    BeginContext(10781, 65, true);
                    WriteLiteral("\n                    </div>\n                </div>\n\n\n            ");
                    EndContext();
            });
            // The helpers are created and added only after Begin has registered the body lambda,
            // and both are added before RunAsync processes the context.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If no helper replaced the content, SetOutputContentAsync runs the body lambda to
            // produce it. That is the point where the tabs and period rows are actually written.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Writes the finished form element into the page. End then closes this scope and
            // returns the context that becomes current again.
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            EndContext();
            BeginContext(10853, 2, true);
            WriteLiteral("\n\n");
            EndContext();
             // Reading controls appear only when the contract began at or before the local
             // DateTime.Now. A contract that starts in the future gets an explanatory message
             // instead.
             if (entry.Contract.Begin <= DateTime.Now)
            {
                // Taf7 contracts get the controls even without any periods, because their range is
                // chosen freely in the pickers. Other contracts need at least one billing or
                // day-value period.
                if (hasBillingPeriods || hasDayValues || entry.Contract.TafId == TafId.Taf7)
                {

            BeginContext(11031, 461, true);
            WriteLiteral(@"                    <table class=""table-condensed"">
                        <tr>
                            <th>Startzeitpunkt der Ablesung</th>
                            <th>Endzeitpunkt der Ablesung</th>
                            <th></th>
                        </tr>
                        <tr>
                            <td>
                                <div class=""form-group"">
                                    <div class='input-group date'");
            EndContext();
            BeginWriteAttribute("id", " id=\"", 11492, "\"", 11508, 1);
            // The datetimepicker is attached to this wrapper div through its dtp_start id. The
            // text input inside it shows the chosen date.
            WriteAttributeValue("", 11497, dtpStartId, 11497, 11, false);
            EndWriteAttribute();
            BeginContext(11509, 573, true);
            WriteLiteral(@">
                                        <input type='text' class=""form-control"" />
                                        <span class=""input-group-addon"">
                                            <span class=""glyphicon glyphicon-calendar""></span>
                                        </span>
                                    </div>
                                </div>
                            </td>

                            <td>
                                <div class=""form-group"">
                                    <div class='input-group date'");
            EndContext();
            BeginWriteAttribute("id", " id=\"", 12082, "\"", 12096, 1);
            WriteAttributeValue("", 12087, dtpEndId, 12087, 9, false);
            EndWriteAttribute();
            BeginContext(12097, 507, true);
            WriteLiteral(@">
                                        <input type='text' class=""form-control"" />
                                        <span class=""input-group-addon"">
                                            <span class=""glyphicon glyphicon-calendar""></span>
                                        </span>
                                    </div>
                                </div>
                            </td>
                            <td>
                                <div class=""form-group"">
");
            EndContext();
                        // Taf7 contracts call startReadingTaf7, which posts only the range. All
                        // others call startReading, which also posts the selected row index and
                        // its mode.
                        if (entry.Contract.TafId == TafId.Taf7)
                        {


                        BeginContext(12717, 98, true);
                        WriteLiteral("                                        <button type=\"button\" class=\"btn btn-default\" id=\"btnRead\"");
                        EndContext();
                        BeginWriteAttribute("onclick", " onclick=\"", 12815, "\"", 12858, 3);
                        WriteAttributeValue("", 12825, "startReadingTaf7(", 12825, 17, true);
                        WriteAttributeValue("", 12842, contractIndex, 12842, 14, false);
                        WriteAttributeValue("", 12856, ");", 12856, 2, true);
                        EndWriteAttribute();
                        BeginContext(12859, 1, true);
                        WriteLiteral(" ");
                        EndContext();
                        BeginContext(12862, 32, false);
// The disabled attribute is emitted when any required field was blank, so the button cannot start
// a reading for an incomplete contract.
Write(hasErrors ? "disabled" : "");
                        EndContext();
                        BeginContext(12895, 31, true);
                        WriteLiteral(">Auslesung starten...</button>\n");
                        EndContext();
                        }
                        else
                        {


                        BeginContext(13043, 98, true);
                        WriteLiteral("                                        <button type=\"button\" class=\"btn btn-default\" id=\"btnRead\"");
                        EndContext();
                        BeginWriteAttribute("onclick", " onclick=\"", 13141, "\"", 13180, 3);
                        WriteAttributeValue("", 13151, "startReading(", 13151, 13, true);
                        WriteAttributeValue("", 13164, contractIndex, 13164, 14, false);
                        WriteAttributeValue("", 13178, ");", 13178, 2, true);
                        EndWriteAttribute();
                        BeginContext(13181, 1, true);
                        WriteLiteral(" ");
                        EndContext();
                        BeginContext(13184, 32, false);
Write(hasErrors ? "disabled" : "");
                        EndContext();
                        BeginContext(13217, 31, true);
                        WriteLiteral(">Auslesung starten...</button>\n");
                        EndContext();
                        }

                BeginContext(13286, 132, true);
                WriteLiteral("                                </div>\n                            </td>\n                        </tr>\n                    </table>\n");
                EndContext();
                }
                else
                {

                // Reached when the contract has begun but has neither billing nor day-value
                // periods and is not Taf7. No pickers or button are written.
                BeginContext(13475, 129, true);
                WriteLiteral("                    <div>\n                        <p>Es sind keine Abrechnungsperioden vorhanden.</p>\n                    </div>\n");
                EndContext();
                }
            }
            else
            {

            BeginContext(13667, 147, true);
            WriteLiteral("                <div>\n                    <p>Vertragsbeginn liegt in der Zukunft: eine Ablesung ist noch nicht möglich.</p>\n                </div>\n");
            EndContext();
            }

            BeginContext(13828, 85, true);
            // This script is written for every contract, including those whose pickers were not
            // rendered. The $(function) wrapper delays it until the document is parsed. Both
            // pickers get the German locale and a day.month.year format; only the end picker also
            // sets useCurrent to false.
            WriteLiteral("\n            <script type=\"text/javascript\">\n        $(function () {\n            $(\"#");
            EndContext();
            BeginContext(13914, 10, false);
          Write(dtpStartId);
            EndContext();
            BeginContext(13924, 119, true);
            WriteLiteral("\").datetimepicker({\n                locale: \'de\',\n                format: \'DD.MM.YYYY\'\n            });\n            $(\"#");
            EndContext();
            BeginContext(14044, 8, false);
          Write(dtpEndId);
            EndContext();
            BeginContext(14052, 139, true);
            WriteLiteral("\").datetimepicker({\n                useCurrent: false,\n                locale: \'de\',\n                format: \'DD.MM.YYYY\'\n            });\n\n");
            EndContext();
             // For Taf7, the start picker is limited to the range from the day start of Begin to
             // the day start of End-or-now, and set to Begin's day start. The end picker runs from
             // Begin's day start to the day end of End-or-now and is preset there. The default
             // range therefore covers the whole contract up to now.
             if (entry.Contract.TafId == TafId.Taf7)
            {


            BeginContext(14278, 25, true);
            WriteLiteral("\n                    $(\"#");
            EndContext();
            BeginContext(14304, 10, false);
                      Write(dtpStartId);
            EndContext();
            BeginContext(14314, 42, true);
            WriteLiteral("\").data(\"DateTimePicker\").minDate(moment(\'");
            EndContext();
            BeginContext(14357, 41, false);
                                                                                             Write(entry.Contract.Begin.DayStart().ToIso8601());
            EndContext();
            BeginContext(14398, 29, true);
            WriteLiteral("\'));\n                    $(\"#");
            EndContext();
            BeginContext(14428, 10, false);
                      Write(dtpStartId);
            EndContext();
            BeginContext(14438, 42, true);
            WriteLiteral("\").data(\"DateTimePicker\").maxDate(moment(\'");
            EndContext();
            BeginContext(14481, 57, false);
                                                                                             Write(entry.Contract.End.GetEndTimeOrNow().DayStart().ToIso8601());
            EndContext();
            BeginContext(14538, 29, true);
            WriteLiteral("\'));\n                    $(\"#");
            EndContext();
            BeginContext(14568, 10, false);
                      Write(dtpStartId);
            EndContext();
            BeginContext(14578, 39, true);
            WriteLiteral("\").data(\"DateTimePicker\").date(moment(\'");
            EndContext();
            BeginContext(14618, 41, false);
                                                                                           Write(entry.Contract.Begin.DayStart().ToIso8601());
            EndContext();
            BeginContext(14659, 30, true);
            WriteLiteral("\'));\n\n                    $(\"#");
            EndContext();
            BeginContext(14690, 8, false);
                  Write(dtpEndId);
            EndContext();
            BeginContext(14698, 42, true);
            WriteLiteral("\").data(\"DateTimePicker\").minDate(moment(\'");
            EndContext();
            BeginContext(14741, 41, false);
                                                                                           Write(entry.Contract.Begin.DayStart().ToIso8601());
            EndContext();
            BeginContext(14782, 29, true);
            WriteLiteral("\'));\n                    $(\"#");
            EndContext();
            BeginContext(14812, 8, false);
                  Write(dtpEndId);
            EndContext();
            BeginContext(14820, 42, true);
            WriteLiteral("\").data(\"DateTimePicker\").maxDate(moment(\'");
            EndContext();
            BeginContext(14863, 55, false);
                                                                                           Write(entry.Contract.End.GetEndTimeOrNow().DayEnd().ToIso8601());
            EndContext();
            BeginContext(14918, 29, true);
            WriteLiteral("\'));\n                    $(\"#");
            EndContext();
            BeginContext(14948, 8, false);
                  Write(dtpEndId);
            EndContext();
            BeginContext(14956, 39, true);
            WriteLiteral("\").data(\"DateTimePicker\").date(moment(\'");
            EndContext();
            BeginContext(14996, 55, false);
                                                                                           Write(entry.Contract.End.GetEndTimeOrNow().DayEnd().ToIso8601());
            EndContext();
            BeginContext(15051, 21, true);
            WriteLiteral("\'));\n                ");
            EndContext();
            }
            else if (hasBillingPeriods)
            {
                // Uses the same descending order as the rows, so this is the period shown as row
                // 0. FirstOrDefault cannot return null here, because hasBillingPeriods guarantees
                // at least one period.
                var lastBillingPeriod = entry.Contract.BillingPeriods.OrderByDescending((bp) => bp.Begin).FirstOrDefault();


            BeginContext(15321, 41, true);
            // Preselects row 0 in BP mode and sets the pickers to that period. This call relies on
            // selectBillingPeriod from the trailing script, which is already defined because ready
            // handlers run only after the whole document is parsed.
            WriteLiteral("\n                    selectBillingPeriod(");
            EndContext();
            BeginContext(15363, 13, false);
                                   Write(contractIndex);
            EndContext();
            BeginContext(15376, 6, true);
            WriteLiteral(", 0, \'");
            EndContext();
            BeginContext(15383, 24, false);
                                                                 Write(lastBillingPeriod.Begin.ToIso8601());
            EndContext();
            BeginContext(15407, 4, true);
            WriteLiteral("\', \'");
            EndContext();
            BeginContext(15412, 54, false);
                                                                                                                          // The same GetEndTimeOrNow, RoundDown with 15 and
                                                                                                                          // ISO formatting as in the row's onclick, so the
                                                                                                                          // initial picker values equal those set by clicking
                                                                                                                          // row 0.
                                                                                                                          Write(lastBillingPeriod.End.GetEndTimeOrNow().RoundDown(15).ToIso8601());
            EndContext();
            BeginContext(15466, 30, true);
            WriteLiteral("\', \'BP\');\n                    ");
            EndContext();
            }

            BeginContext(15536, 61, true);
            WriteLiteral("        });\n            </script>\n\n        </div>\n    </div>\n");
            EndContext();

        // Advances the index only after the panel, its form and its script have all used the
        // current value.
        contractIndex++;
    }

            BeginContext(15621, 1, true);
            WriteLiteral("\n");
            EndContext();
     // When there are no contracts the loop writes nothing, so a single panel explains that no
     // contract data is assigned to the user.
     if (StateService.Contracts.Count == 0)
    {

        BeginContext(15664, 251, true);
        WriteLiteral("    <div class=\"panel panel-primary\">\n        <div class=\"panel-heading\">Keine Vertragsdaten vorhanden</div>\n        <div class=\"panel-body\">\n\n            <p>Dem angegebenen Benutzer sind keine Vertragsdaten zugeordnet.</p>\n\n        </div>\n    </div>\n");
        EndContext();
    }

            BeginContext(15917, 2934, true);
            // selectBillingPeriod records the chosen row and mode for the contract. It clears both
            // limits on each picker first, so limits left from an earlier selection do not
            // constrain the new values. Then it caps the start picker at the period start, sets
            // the end picker's minimum to the period end, and sets both dates to those bounds.
            WriteLiteral("\n\n<script type=\"text/javascript\">\n\n    jQuery(document).ready(function () {\n        jQuery(\".table4\").clone(true).appendTo(\"#table4\").addClass(\"clone\");\n        jQuery(\".table4\").clone(true).appendTo(\"#table4\").addClass(\"clone2\");\n    });\n\n    function selectBillingPeriod(contractIndex, billingPeriodIndex, startTime, endTime, mode) {\n        console.log(\"start = \" + startTime + \", end = \" + endTime);\n\n        selectedBillingPeriods[contractIndex] = { BillingPeriod: billingPeriodIndex, Mode: mode };\n\n        $(\"#dtp_start_\" + contractIndex).data(\"DateTimePicker\").maxDate(false);\n        $(\"#dtp_start_\" + contractIndex).data(\"DateTimePicker\").minDate(false);\n        $(\"#dtp_start_\" + contractIndex).data(\"DateTimePicker\").maxDate(moment(startTime));\n\n        $(\"#dtp_end_\" + contractIndex).data(\"DateTimePicker\").minDate(false);\n        $(\"#dtp_end_\" + contractIndex).data(\"DateTimePicker\").maxDate(false);\n        $(\"#dtp_end_\" + contractIndex).data(\"DateTimePicker\").minDate(moment(endTime));\n\n        $(\"#dtp_start");
            // startReading does nothing for index -1. Otherwise it reads the recorded row and mode
            // and posts a form-encoded body it builds itself, which is why processData is false.
            // Picker dates are sent as UTC strings from toISOString, URI-encoded.
            WriteLiteral(@"_"" + contractIndex).data(""DateTimePicker"").date(moment(startTime));
        $(""#dtp_end_"" + contractIndex).data(""DateTimePicker"").date(moment(endTime));
    }

    function startReading(contractIndex) {
        if (contractIndex == -1) {
            return;
        }

        var billingPeriod = selectedBillingPeriods[contractIndex].BillingPeriod;
        var mode = selectedBillingPeriods[contractIndex].Mode;

        $.ajax({
            url: '/Contracts/StartReadout',
            type: ""POST"",
            data:
                ""contractIndex="" + contractIndex +
                ""&billingPeriodIndex="" + billingPeriod +
                ""&startTime="" + encodeURIComponent($(""#dtp_start_"" + contractIndex).data(""DateTimePicker"").date().toISOString()) +
                ""&endTime="" + encodeURIComponent($(""#dtp_end_"" + contractIndex).data(""DateTimePicker"").date().toISOString()) +
                ""&mode="" + mode,
            contentType: 'application/x-www-form-urlencoded',
            processData: false,
            ");
            // On success the browser moves to /Progress. The error callback is empty, so a failed
            // request leaves the page unchanged. startReadingTaf7 posts only contractIndex and the
            // two picker dates to its own endpoint.
            WriteLiteral(@"success: function (result) {
                window.location.href = ""/Progress"";
            },
            error: function (err) { }
        });
    }

    function startReadingTaf7(contractIndex) {

        $.ajax({
            url: '/Contracts/StartReadoutTaf7',
            type: ""POST"",
            data:
                ""contractIndex="" + contractIndex +
                ""&startTime="" + encodeURIComponent($(""#dtp_start_"" + contractIndex).data(""DateTimePicker"").date().toISOString()) +
                ""&endTime="" + encodeURIComponent($(""#dtp_end_"" + contractIndex).data(""DateTimePicker"").date().toISOString()),
            contentType: 'application/x-www-form-urlencoded',
            processData: false,
            success: function (result) {
                window.location.href = ""/Progress"";
            },
            error: function (err) { }
        });
    }

</script>");
            EndContext();
        }
        #pragma warning restore 1998
        /// <summary>
        /// The framework sets these injected properties when the page is activated, before
        /// ExecuteAsync runs. StateService is the only one this page reads, as the source of the
        /// contract list.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::TRuDI.Backend.Application.ApplicationState StateService { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
