// Stand-in for the DOTween plug-in (DG.Tweening): the tweens and sequences that the game builds, run by EngineLoop in scaled time.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening {
	public class Tween {
		internal object id;
		internal Action onComplete;
		internal float duration, elapsed;
		internal Func<Action<float>> begin;
		Action<float> apply;

		// Moves the value on by dt; true once the tween is complete.
		internal virtual bool step(float dt) {
			if (apply == null && begin != null) apply = begin();
			elapsed += dt;
			// Progress is linear here, while DOTween's default ease is OutQuad.
			float t = duration <= 0 ? 1 : Mathf.Min(elapsed / duration, 1);
			apply?.Invoke(t);
			if (t < 1) return false;
			onComplete?.Invoke();
			return true;
		}
	}

	public class Sequence : Tween {
		List<Tween> items = new List<Tween>();

		public Sequence Append(Tween t) {
			DOTween.running.Remove(t);
			items.Add(t);
			return this;
		}

		public Sequence AppendInterval(float interval) => Append(new Tween { duration = interval });
		public Sequence AppendCallback(Action callback) => Append(new Tween { onComplete = callback });

		internal override bool step(float dt) {
			while (items.Count > 0) {
				if (!items[0].step(dt)) return false;
				items.RemoveAt(0);
				// Time left over when an item finishes is dropped, so the next item starts a frame
				// later. DOTween carries that time over.
				dt = 0;
			}
			onComplete?.Invoke();
			return true;
		}
	}

	public static class DOTween {
		internal static List<Tween> running = new List<Tween>();

		public static Sequence Sequence() => add(new Sequence());
		public static void Kill(object id) { running.RemoveAll(t => Equals(t.id, id)); }

		internal static T add<T>(T t) where T : Tween {
			running.Add(t);
			return t;
		}

		internal static void update(float dt) {
			foreach (Tween t in running.ToArray()) {
				if (running.Contains(t) && t.step(dt)) running.Remove(t);
			}
		}
	}

	public static class TweenSettingsExtensions {
		public static T SetId<T>(this T t, object id) where T : Tween {
			t.id = id;
			return t;
		}

		public static T OnComplete<T>(this T t, Action action) where T : Tween {
			t.onComplete = action;
			return t;
		}
	}

	public static class ShortcutExtensions {
		public static Tween DOScale(this Transform target, Vector3 endValue, float duration) {
			return DOTween.add(new Tween { duration = duration, begin = () => {
				Vector3 start = target.localScale;
				return t => target.localScale = Vector3.Lerp(start, endValue, t);
			} });
		}

		public static Tween DOFade(this AudioSource target, float endValue, float duration) {
			return DOTween.add(new Tween { duration = duration, begin = () => {
				float start = target.volume;
				return t => target.volume = start + (endValue - start) * t;
			} });
		}
	}
}
