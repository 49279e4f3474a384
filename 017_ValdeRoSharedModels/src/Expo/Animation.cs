using ValdeRo.Model.NH.Expo;
using ValdeRo.Model.NH.Expo.Typings;

namespace ValdeRo.Shared.Models.Expo
{
	public class Animation
	{
		public AnimationSetting Out { get; set; }
		public AnimationSetting In { get; set; }

		public Animation()
		{
			Out = new AnimationSetting();
			In = new AnimationSetting();
		}

		/// <summary>
		/// Returns null only when both in and out are missing. A side whose animation is set must have
		/// every field of that side set, or .Value throws; a side without animation gets the defaults.
		/// </summary>
		public static Animation Get(ExpoAction action)
		{
			if (!action.InAnimation.HasValue && !action.OutAnimation.HasValue)
				return null;
			return new Animation
			{
				Out = action.OutAnimation.HasValue ? new AnimationSetting { Animation = action.OutAnimation.Value, Duration = action.OutDuration.Value, Easing = action.OutEasing.Value} : new AnimationSetting(),
				In = action.InAnimation.HasValue ? new AnimationSetting { Animation = action.InAnimation.Value, Duration = action.InDuration.Value, Easing = action.InEasing.Value} : new AnimationSetting()
			};
		}
	}

	public class AnimationSetting
	{
		public EasingType Easing { get; set; }
		public AnimationType Animation { get; set; }
		public int Duration { get; set; }

		/// <summary>
		/// Defaults: no easing, no animation, 500 duration.
		/// </summary>
		public AnimationSetting()
		{
			Easing = EasingType.None;
			Animation = AnimationType.None;
			Duration = 500;
		}
	}
}
