// Stand-in for the UI library the bench's scene is built with: pools of list rows, toggle buttons
// and the alert menu. Nothing is drawn; the host reads what they hold and clicks them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Galnefen
{
    public class PrefabPool
    {
        public readonly List<object> spawned = new List<object>();
        private readonly List<object> despawned = new List<object>();

        public T Spawn<T>() where T : new()
        {
            // Reuse a despawned item of that type, else make one
            object item = despawned.FirstOrDefault(d => d is T);
            if (item == null)
            {
                item = new T();
            }
            despawned.Remove(item);
            spawned.Add(item);
            return (T)item;
        }

        public void DespawnAll()
        {
            despawned.AddRange(spawned);
            spawned.Clear();
        }
    }

    public class ToggleButton
    {
        public event Action onConfirm;
        public bool interactable = true;
        public bool isOn;

        // Called by the host; a button that is not interactable ignores the click.
        public void Click()
        {
            if (!interactable)
            {
                return;
            }
            isOn = !isOn;
            if (onConfirm != null)
            {
                onConfirm();
            }
        }
    }

    public class AlertMenu
    {
        public string title;
        public string message;
        public string[] options;
        private TaskCompletionSource<int> answer;

        public bool isOpen
        {
            get { return answer != null; }
        }

        public Task<int> PromptOptions(string title, string message, string[] options)
        {
            this.title = title;
            this.message = message;
            this.options = options;
            answer = new TaskCompletionSource<int>();
            return answer.Task;
        }

        // Called by the host with the index the user picked.
        public void Choose(int index)
        {
            TaskCompletionSource<int> open = answer;
            answer = null;
            open.SetResult(index);
        }
    }
}
