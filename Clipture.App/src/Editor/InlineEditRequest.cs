/*
 * Bundles an annotation layer for inline editing with a flag marking whether it is new.
 */
using Clipture.Core.Annotations;

namespace Clipture.App.Editor;

internal sealed record InlineEditRequest(AnnotationLayer Layer, bool IsNew);
