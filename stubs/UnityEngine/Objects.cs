// A plain stand-in for Unity's engine, written for this project from what its code calls; not Unity's code.
// Game objects, their components and transforms, and the mesh that skidmarks are drawn into.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    public class Object
    {
        public virtual string name { get; set; }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; private set; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        //Calls the parameterless method of that name on each component, as the engine calls Start and LateUpdate.
        public void SendMessage(string methodName)
        {
            foreach (var component in components.ToArray())
            {
                var method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                // When no component has the method this does nothing, where Unity by default logs
                // an error.
                if (method != null)
                {
                    method.Invoke(component, null);
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public Transform transform { get { return gameObject.transform; } }

        public Component GetComponent(Type type)
        {
            return gameObject.components.FirstOrDefault(type.IsInstanceOfType);
        }

        //This object's components of that type, then those of everything below it.
        public T[] GetComponentsInChildren<T>()
        {
            var found = gameObject.components.OfType<T>().ToList();
            foreach (var child in transform.children)
            {
                found.AddRange(child.GetComponentsInChildren<T>());
            }
            return found.ToArray();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        private Vector3 facing = new Vector3(0, 0, 1);

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                if (parentTransform != null)
                {
                    parentTransform.children.Remove(this);
                }
                parentTransform = value;
                if (value != null)
                {
                    value.children.Add(this);
                }
            }
        }

        public Vector3 forward
        {
            get { return facing; }
            set { facing = value.normalized; }
        }

        //Turns a local direction into world space by the facing, keeping the transform upright.
        public Vector3 TransformDirection(Vector3 direction)
        {
            // Unity applies the full rotation; this uses only the level part of the facing, so
            // pitch is ignored.
            var ahead = new Vector3(facing.x, 0, facing.z).normalized;
            var right = Vector3.Cross(Vector3.up, ahead);
            return right * direction.x + Vector3.up * direction.y + ahead * direction.z;
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices;
        public Vector3[] normals;
        public Vector4[] tangents;
        public Color[] colors;
        public Vector2[] uv;
        public int[] triangles;

        public Mesh()
        {
            Clear();
        }

        public void Clear()
        {
            vertices = new Vector3[0];
            normals = new Vector3[0];
            tangents = new Vector4[0];
            colors = new Color[0];
            uv = new Vector2[0];
            triangles = new int[0];
        }
    }

    public class MeshFilter : Component
    {
        private Mesh meshData;

        //Reading it when none is set makes and keeps a new Mesh.
        public Mesh mesh
        {
            get { return meshData ?? (meshData = new Mesh()); }
            set { meshData = value; }
        }
    }

    public class PhysicMaterial : Object
    {
    }
}
