using System;
using Quaratia.Document;
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.DocumentAPI
{
  /// <summary>
  /// Represents an adaptive view object for Quaratia.DocumentAPI.Core
  /// </summary>
  public class RPAdaptiveView : RPObject
  {
    /// <summary>
    /// Each property reads the wrapped view live; BaseView returns a new wrapper on every call, so
    /// compare views by Id rather than by reference.
    /// </summary>
    private AdaptiveView View => this.GetObjectTypedAs<AdaptiveView>();
    internal RPAdaptiveView(AdaptiveView view) : base(view)
    {
    }

    /// <summary>
    /// Gets a value indicating whether this view is default.
    /// </summary>
    public bool Default => View.Default;
    /// <summary>
    /// Gets the name of the view.
    /// </summary>
    public string Name => View.Name;

    /// <summary>
    /// Gets the default name of the view.
    /// </summary>
    public string DefaultName => View.DefaultName;

    /// <summary>
    /// Gets the base view of the view.
    /// </summary>
    public RPAdaptiveView BaseView => View.BaseView == null ? null : new RPAdaptiveView(View.BaseView);

    /// <summary>
    /// Gets the unique identifier of the view.
    /// </summary>
    public Guid Id => View.Id;
  }
}
