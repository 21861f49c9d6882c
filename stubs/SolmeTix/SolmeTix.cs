// Stand-in for the SolmeTix host framework that loads this module, which cannot be had on these
// machines: only the members that this project calls, doing the host's part plainly.
using System;
using System.Collections.Generic;

namespace SolmeTix
{
    public enum InputType { Default, Email, Phone, Number, Password }

    public enum EditorRequestType { None, Next, Go, Search, Send, Done }

    public abstract class Module
    {
        public abstract void RegisterServices(ICompositionBatch batch);
    }

    public interface ICompositionBatch
    {
        void RegisterController<T>(Func<T> factory);
    }

    /// <summary>
    /// The host's batch: keeps the factories that modules register and creates a new controller
    /// for each request.
    /// </summary>
    public class CompositionBatch : ICompositionBatch
    {
        readonly Dictionary<Type, Func<object>> factories = new Dictionary<Type, Func<object>>();

        public void RegisterController<T>(Func<T> factory) => factories[typeof(T)] = () => factory();

        public T GetController<T>() => (T)factories[typeof(T)]();
    }

    /// <summary>
    /// Joins a native view to its cross-platform frame. The host attaches both, which binds them,
    /// and detaches, which unbinds them.
    /// </summary>
    public abstract class BindingController<TView, TFrame>
    {
        protected TView View { get; private set; }
        protected TFrame Frame { get; private set; }

        public void Attach(TView view, TFrame frame)
        {
            View = view;
            Frame = frame;
            Bind();
        }

        public void Detach() => Unbind();

        protected abstract void Bind();

        protected virtual void Unbind()
        {
        }
    }
}

namespace SolmeTix.Trimming
{
    /// <summary>
    /// Keeps the types that must survive trimming because they are created by reflection.
    /// </summary>
    public static class ReflectionTypes
    {
        static readonly HashSet<Type> types = new HashSet<Type>();

        public static IReadOnlyCollection<Type> Types => types;

        public static void Register(Type type) => types.Add(type);
    }
}
