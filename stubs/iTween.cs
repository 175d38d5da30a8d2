// Stand-in for the iTween plug-in: MoveTo moves the object in a straight line, frame by frame, on EngineLoop.
using UnityEngine;

public class iTween : MonoBehaviour {
	Vector3 from, to;
	float time, elapsed;

	public static void MoveTo(GameObject target, Vector3 position, float time) {
		iTween tween = target.AddComponent<iTween>();
		tween.from = target.transform.position;
		tween.to = position;
		tween.time = time;
	}

	void Update() {
		elapsed += Time.deltaTime;
		transform.position = Vector3.Lerp(from, to, Mathf.Min(elapsed / time, 1));
		if (elapsed >= time) Destroy(this);
	}
}
