/*
 * Collects the settings for turning a diagram into an image: a scale factor, a capture region,
 * whether footnotes show and whether whitespace is trimmed. SetScale and ScaleTo are rival ways of
 * sizing the result. Each raises its own flag and clears the other's, so at most one of IsScaleSet
 * and IsScaleToSet is true and the last call wins.
 */
using System;
using Quaratia.Executor;
using Quaratia.Updates;
using Quaratia.DocumentModel;
using Quaratia.Linq.Collections;
using Quaratia.Platform.Drawing;
using Quaratia.Platform;
using Quaratia.Platform.RichTextServices;
using Quaratia.Platform.Formatting;
using Quaratia.DocumentAPI.Utils;
using Quaratia.DocumentAPI.Widgets;
using Quaratia.DocumentAPI.Interactions;
using Quaratia.DocumentModel.Composite;
using Quaratia.DocumentModel.Interaction;
using Quaratia.DocumentModel.Objects;
using Quaratia.Executor.Emulation;
using Quaratia.Executor.EmulatedActions;
using Quaratia.Executor.Errors;
using Quaratia.DocumentModel.Objects.Composite;
using Quaratia.ObjectPersistanceContext;

namespace Quaratia.Document
{
    class DiagramScreenshotOptions
    {
        internal Double Scale { get; private set; } = 1.0;

        public Boolean ShowFootnotes { get; set; } = true;

        /// <summary>
        /// Written only by SetCaptureRegion, which also raises IsCaptureRegionSet, so that flag
        /// tells whether this holds a chosen region or its default value.
        /// </summary>
        private RPRectangle _SourceRectangle;

        public void SetCaptureRegion(RPRectangle rect)
        {
            IsCaptureRegionSet = true;
            _SourceRectangle = rect;
        }

        internal Boolean IsCaptureRegionSet { get; private set; }

        public void SetScale(Double scale)
        {
            Scale = scale;
            IsScaleSet = true;
            IsScaleToSet = false;
        }

        internal Boolean IsScaleSet { get; private set; }

        public void ScaleTo(RPRectangle rect)
        {
            // Scale keeps whatever value it last had; only the flags mark the rectangle as the
            // active sizing rule.
            ScaleToRectangle = rect;
            IsScaleToSet = true;
            IsScaleSet = false;
        }

        internal Boolean IsScaleToSet { get; private set; }

        internal RPRectangle ScaleToRectangle { get; private set; }

        public Boolean TrimWhitespace { get; set; }
    }
}
