using UnityEngine;

// A score text on the screen, kept over the top of its tile.
public class HoveringText : MonoBehaviour {
	public UnityEngine.UI.Text guiText;
	private Camera mainCamera;
	private BoxBase target;

	public void setCamera(Camera camera){
		mainCamera = camera;
	}

	public void setTarget(BoxBase target){
		this.target = target;
	}

	void Update(){
		if (target != null) {
			transform.position = mainCamera.WorldToScreenPoint (target.transform.position + Vector3.up * target.sizeY);
		}
	}
}
