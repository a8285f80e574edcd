/*
 * Maps analyzer panel names to the analyte codes each panel reports, and picks the panel name to
 * send back for a set of requested codes. ResolvePanel cleans the input first: a null list counts
 * as empty, each code is trimmed, and blank codes are dropped. It then tries three steps in order:
 * a requested code that is itself a panel name, then the first panel whose analyte list holds
 * every requested code, then the first requested code as it stands. Both lookups ignore letter
 * case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AnalyzerGateway.SkylaVB1.Astm
{
    /// <summary>
    /// Соответствие панелей анализам для определения панели ответа ($PANEL).
    /// </summary>
    public static class SkylaVb1Panels
    {
        /// <summary>
        /// Keys compare without regard to case. Codes starting with '#' sit in the lists like any
        /// other code. Many codes appear in several panels, so a set of requested codes can be
        /// covered by more than one panel.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string[]> PanelAnalytes =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["Thyroid/T4 Panel"] = new[] { "T4", "CHOL" },
                ["Renal Panel"] = new[] { "ALB", "BUN", "CREA", "PHOS", "Ca", "Na", "K", "Cl", "tCO2", "#B/C", "#Na/K", "#C-Ca", "#UREA", "#AGap" },
                ["Liver Panel"] = new[] { "ALB", "ALP", "ALT", "AST", "TBIL", "TP", "BUN", "GGT", "#GLOB", "#A/G", "#UREA" },
                ["Liver Plus Panel"] = new[] { "ALP", "ALT", "AST", "BUN", "TP", "ALB", "GGT", "TBIL", "BA", "CHOL", "#GLOB", "#A/G", "#UREA" },
                ["Electrolyte Panel"] = new[] { "Na", "K", "Cl", "tCO2", "#Na/K", "#AGap" },
                ["Preanesthetic Panel"] = new[] { "ALB", "ALP", "ALT", "BUN", "CREA", "GLU", "TP", "#GLOB", "#A/G", "#B/C", "#UREA" },
                ["Diagnosis Panel"] = new[] { "ALB", "ALP", "ALT", "AMY", "AST", "BUN", "CHOL", "CREA", "GLU", "TBIL", "TP", "Ca", "PHOS", "#GLOB", "#A/G", "#B/C", "#C-Ca", "#UREA" },
                ["Diagnosis Plus Panel"] = new[] { "ALP", "ALT", "ALB", "BUN", "CREA", "GLU", "TP", "AMY", "TBIL", "Ca", "PHOS", "Na", "K", "#GLOB", "#A/G", "#B/C", "#Na/K", "#UREA", "#C-Ca" },
                ["Diagnosis-II Panel"] = new[] { "ALB", "ALP", "ALT", "AMY", "BUN", "CHOL", "CREA", "GLU", "TBIL", "TP", "Ca", "PHOS", "LIPA", "GGT", "#GLOB", "#A/G", "#B/C", "#C-Ca", "#UREA" },
                ["Critical Care Panel"] = new[] { "ALB", "ALP", "ALT", "BUN", "CREA", "GLU", "TP", "Ca", "Na", "K", "Cl", "tCO2", "LAC", "CPK", "#GLOB", "#A/G", "#B/C", "#Na/K", "#AGap", "#C-Ca", "#UREA" },
                ["Equine Panel"] = new[] { "ALP", "AST", "CREA", "BUN", "TP", "GLU", "ALB", "TBIL", "CPK", "GGT", "Ca", "Na", "K", "tCO2", "#GLOB", "#A/G", "#B/C", "#Na/K", "#C-Ca", "#UREA" },
                ["Large Animal Panel"] = new[] { "ALP", "AST", "BUN", "TP", "ALB", "Ca", "PHOS", "CPK", "GGT", "Na", "K", "Cl", "Mg", "GLU", "#GLOB", "#A/G", "#Na/K", "#C-Ca", "#UREA" },
                ["Avian & Reptile Panel"] = new[] { "AST", "TP", "ALB", "GLU", "Ca", "PHOS", "Na", "K", "Cl", "CPK", "BA", "UA", "#GLOB", "#A/G", "#Na/K", "#C-Ca" }
            };

        public static string ResolvePanel(IEnumerable<string> requestCodes)
        {
            var codes = (requestCodes ?? Enumerable.Empty<string>())
                .Select(c => (c ?? string.Empty).Trim())
                .Where(c => c.Length > 0)
                .ToList();
            // With nothing left after cleaning, the result is an empty string rather than a panel.
            if (codes.Count == 0) return string.Empty;

            foreach (var code in codes)
            {
                // Example: ["Renal Panel", "ALB"] returns "Renal Panel" at once, and "ALB" is
                // never checked.
                if (PanelAnalytes.ContainsKey(code))
                    return code;
            }

            // The first panel in enumeration order wins. For example, ["alb", "bun"] fits the
            // Renal, Liver and Diagnosis panels, among others, and only the first of them is
            // returned.
            foreach (var kv in PanelAnalytes)
            {
                var analytes = kv.Value;
                if (codes.All(c => analytes.Any(a => string.Equals(a, c, StringComparison.OrdinalIgnoreCase))))
                    return kv.Key;
            }

            // Example: ["XYZ", "T4"] has no panel name and no panel holding XYZ, so the result is
            // "XYZ".
            return codes[0];
        }
    }
}
