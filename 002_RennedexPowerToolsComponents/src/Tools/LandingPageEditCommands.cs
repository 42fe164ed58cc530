/*
 * Two undoable edit commands for a landing page document. Each stores a section Id with before and
 * after values: Execute applies the new state and Undo restores the old one. Both look the section
 * up by Id on every call, and do nothing if no section matches. The CSS command swaps class and
 * custom CSS as a pair. The carousel command writes one carousel property through a setter
 * delegate supplied by the caller.
 */
using System;
using System.Linq;

namespace Rennedex.PowerTools.Components.Tools
{
    public class LpChangeSectionCssCommand : ILandingPageCommand
    {
        /// <summary>
        /// The command holds only the section Id, never a section reference, so it resolves against
        /// whatever document it is given.
        /// </summary>
        private readonly string _sectionId;
        private readonly string _oldCssClass;
        private readonly string _newCssClass;
        private readonly string _oldCustomCss;
        private readonly string _newCustomCss;

        public string Description => "Edit section CSS";
        public string DescriptionKey => "LandingPage_Hist_EditSectionCss";

        public LpChangeSectionCssCommand(string sectionId, string oldCssClass, string newCssClass, string oldCustomCss, string newCustomCss)
        {
            _sectionId = sectionId;
            _oldCssClass = oldCssClass;
            _newCssClass = newCssClass;
            _oldCustomCss = oldCustomCss;
            _newCustomCss = newCustomCss;
        }

        public void Execute(LandingPageDocument doc)
        {
            var section = doc.Sections.FirstOrDefault(s => s.Id == _sectionId);
            if (section == null) return;
            section.CssClass = _newCssClass;
            section.CustomCss = _newCustomCss;
        }

        /// <summary>
        /// Class and custom CSS are restored together, so undo never leaves one edited field paired
        /// with an old value in the other.
        /// </summary>
        public void Undo(LandingPageDocument doc)
        {
            var section = doc.Sections.FirstOrDefault(s => s.Id == _sectionId);
            if (section == null) return;
            section.CssClass = _oldCssClass;
            section.CustomCss = _oldCustomCss;
        }
    }

    public class LpChangeCarouselSettingsCommand : ILandingPageCommand
    {
        private readonly string _sectionId;
        private readonly string _propertyName;
        private readonly object? _oldValue;
        private readonly object? _newValue;
        /// <summary>
        /// Writes one carousel property, for example (s, v) =&gt; s.AutoPlay = (bool)v!. The old
        /// and new values go through this same setter.
        /// </summary>
        private readonly Action<LandingPageCarouselSettings, object?> _setter;
        private readonly Func<LandingPageCarouselSettings, object?> _getter;

        public string Description => $"Change carousel {_propertyName}";
        public string DescriptionKey => "LandingPage_Hist_ChangeCarousel";
        /// <summary>
        /// The property name is the single argument that goes with the localized history key above.
        /// </summary>
        public string[] DescriptionArgs => new[] { _propertyName };

        public LpChangeCarouselSettingsCommand(string sectionId, string propertyName, object? oldValue, object? newValue,
            Func<LandingPageCarouselSettings, object?> getter, Action<LandingPageCarouselSettings, object?> setter)
        {
            _sectionId = sectionId;
            _propertyName = propertyName;
            _oldValue = oldValue;
            _newValue = newValue;
            _getter = getter;
            _setter = setter;
        }

        public void Execute(LandingPageDocument doc)
        {
            var section = doc.Sections.FirstOrDefault(s => s.Id == _sectionId);
            // A section whose CarouselSettings is null is skipped rather than given a new settings
            // object, so the edit has no effect there.
            if (section?.CarouselSettings != null)
                _setter(section.CarouselSettings, _newValue);
        }

        public void Undo(LandingPageDocument doc)
        {
            var section = doc.Sections.FirstOrDefault(s => s.Id == _sectionId);
            if (section?.CarouselSettings != null)
                _setter(section.CarouselSettings, _oldValue);
        }
    }
}
