/*
 * Makes deep copies of object graphs by walking them in memory with reflection and per-type
 * compiled delegates. Clone starts Copy with an empty identity map. Copy returns shared types as
 * they are, reuses any object already copied in the same run, and copies arrays element by
 * element. For other objects it takes a shallow MemberwiseClone and hands it to a per-type fixer
 * from Build, which replaces each non-shared field with its own copy; a hashed dictionary or set
 * then files its copied keys afresh. Results of Shared, Build and Refiler are cached per type, so
 * type analysis and expression compilation happen once per type.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace CyriDex
{
    // Здесь глубокая копия, что делает Newtonsoft, но без записи в строку и обратного разбора.
    public static class LHDeepClone
    {
        /// <summary>
        /// Delegate bound to the protected object.MemberwiseClone, giving a shallow copy of any
        /// object, boxed structs included.
        /// </summary>
        private static readonly Func<object, object> Memberwise = (Func<object, object>)
            Delegate.CreateDelegate(typeof(Func<object, object>), typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic));

        /// <summary>
        /// Caches for Shared answers, per-type field fixers and refilers; ConcurrentDictionary lets
        /// clones run on several threads.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, bool> immut = new ConcurrentDictionary<Type, bool>();
        private static readonly ConcurrentDictionary<Type, Action<object, Dictionary<object, object>>> fixers = new ConcurrentDictionary<Type, Action<object, Dictionary<object, object>>>();
        private static readonly ConcurrentDictionary<Type, Action<object>> refilers = new ConcurrentDictionary<Type, Action<object>>();

        public static T Clone<T>(T obj) where T : class
        {
            // The map is keyed by reference equality, not Equals, so two equal but distinct
            // objects get distinct copies, and an object reached twice maps to one copy.
            return (T)Copy(obj, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
        }

        private static bool Shared(Type t)
        {
            // Types returned as they are instead of copied: primitives, enums, string and the
            // listed immutable values, reflection objects, delegates, comparers, and structs whose
            // fields are all such types.
            return immut.GetOrAdd(t, x =>
                x.IsPrimitive || x.IsEnum || x == typeof(string) || x == typeof(decimal) ||
                x == typeof(DateTime) || x == typeof(TimeSpan) || x == typeof(Guid) ||
                typeof(Type).IsAssignableFrom(x) || typeof(Delegate).IsAssignableFrom(x) ||
                typeof(MemberInfo).IsAssignableFrom(x) || typeof(IEqualityComparer).IsAssignableFrom(x) || typeof(IComparer).IsAssignableFrom(x) ||
                ImplementsGeneric(x, typeof(IEqualityComparer<>)) || ImplementsGeneric(x, typeof(IComparer<>)) ||
                (x.IsValueType && !x.IsPointer && AllFieldsShared(x)));
        }

        private static bool ImplementsGeneric(Type t, Type g)
        {
            foreach (Type i in t.GetInterfaces()) if (i.IsGenericType && i.GetGenericTypeDefinition() == g) return true;
            return false;
        }

        private static bool AllFieldsShared(Type vt)
        {
            foreach (FieldInfo f in Fields(vt))
                if (f.FieldType == vt || !Shared(f.FieldType)) return false; // свой изменяемый тип внутри — на отдельную копию, не на общий объект
            return true;
        }

        private static IEnumerable<FieldInfo> Fields(Type t)
        {
            // Collects each level's declared fields up the base chain, so private fields declared
            // in base classes are covered too.
            for (Type x = t; x != null && x != typeof(object); x = x.BaseType)
                foreach (FieldInfo f in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) yield return f;
        }

        public static object Copy(object o, Dictionary<object, object> map)
        {
            if (o == null) return null;
            Type t = o.GetType();
            if (Shared(t)) return o;
            object done;
            // A repeat visit returns the copy already made, which keeps shared references shared
            // and ends cycles.
            if (map.TryGetValue(o, out done)) return done;
            if (t.IsArray)
            {
                // Array.Clone gives a shallow copy of the same shape; it is registered before the
                // elements are copied, so an array that contains itself resolves to the new array.
                Array a = (Array)o, na = (Array)a.Clone();
                map[o] = na;
                Type et = t.GetElementType();
                // Arrays of shared element types need nothing beyond the shallow clone.
                if (!Shared(et))
                {
                    if (a.Rank == 1 && !et.IsValueType)
                    {
                        object[] oa = a as object[];
                        // object[] is indexed directly; other reference-element arrays go through
                        // GetValue and SetValue.
                        if (oa != null) { object[] nn = (object[])na; for (int i = 0; i < oa.Length; i++) nn[i] = Copy(oa[i], map); }
                        else for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i), map), i);
                    }
                    else
                    {
                        int[] idx = new int[a.Rank];
                        // Multi-dimensional arrays and arrays of non-shared structs walk every
                        // index tuple; GetValue boxes a struct element, Copy copies the box, and
                        // SetValue writes it back.
                        foreach (int _ in Indices(a, idx)) na.SetValue(Copy(a.GetValue(idx), map), idx);
                    }
                }
                return na;
            }
            object c = Memberwise(o);
            map[o] = c; // раньше полей — иначе кольца развернут
            // The fixer rewrites the fields of the shallow copy in place.
            fixers.GetOrAdd(t, Build).Invoke(c, map);
            refilers.GetOrAdd(t, Refiler)?.Invoke(c);
            return c;
        }

        private static IEnumerable<int> Indices(Array a, int[] idx)
        {
            int total = a.Length;
            for (int k = 0; k < total; k++)
            {
                int r = k;
                // Turns the flat counter k into per-dimension indices, last dimension fastest,
                // adding the lower bounds. For a 2×3 array at k=4: idx[1]=4%3=1, r=1,
                // idx[0]=1%2=1, giving [1,1]. The same idx array is refilled before each yield, so
                // callers read it inside their loop body.
                for (int d = a.Rank - 1; d >= 0; d--) { int n = a.GetLength(d); idx[d] = a.GetLowerBound(d) + (r % n); r /= n; }
                yield return k;
            }
        }

        // Поля мимо рефлексии: вызов компилируется один раз на тип, дальше это обычный метод.
        private static Action<object, Dictionary<object, object>> Build(Type t)
        {
            List<FieldInfo> all = new List<FieldInfo>();
            foreach (FieldInfo f in Fields(t)) if (!Shared(f.FieldType)) all.Add(f);
            // When no field needs copying, the shallow clone is already the full copy.
            if (all.Count == 0) return delegate { };
            // For a struct, obj is a boxed copy, so its fields are set on that box by reflection.
            if (t.IsValueType)
            {
                FieldInfo[] fa = all.ToArray();
                return delegate (object obj, Dictionary<object, object> map)
                {
                    foreach (FieldInfo f in fa) f.SetValue(obj, Copy(f.GetValue(obj), map));
                };
            }
            // для ссылочных полей (не readonly) — нативной записью, остальные через рефлексию
            ParameterExpression o = Expression.Parameter(typeof(object), "o"), m = Expression.Parameter(typeof(Dictionary<object, object>), "m"), v = Expression.Variable(t, "t");
            List<Expression> body = new List<Expression> { Expression.Assign(v, Expression.Convert(o, t)) };
            List<FieldInfo> slow = new List<FieldInfo>();
            foreach (FieldInfo f in all)
            {
                // Expression.Assign cannot target a readonly field, and struct-typed fields also
                // go through reflection, so both take the slower path.
                if (f.IsInitOnly || f.FieldType.IsValueType) { slow.Add(f); continue; }
                MemberExpression fi = Expression.Field(v, f);
                // Compiles to t.f = (FieldType)Copy((object)t.f, m) for each writable
                // reference-type field.
                body.Add(Expression.Assign(fi, Expression.Convert(Expression.Call(CopyMi, Expression.Convert(fi, typeof(object)), m), f.FieldType)));
            }
            Action<object, Dictionary<object, object>> fast = Expression.Lambda<Action<object, Dictionary<object, object>>>(Expression.Block(new[] { v }, body), o, m).Compile();
            if (slow.Count == 0) return fast;
            FieldInfo[] sa = slow.ToArray();
            // Runs the compiled assignments first, then the reflection ones.
            return delegate (object obj, Dictionary<object, object> map)
            {
                fast(obj, map);
                foreach (FieldInfo f in sa) f.SetValue(obj, Copy(f.GetValue(obj), map));
            };
        }
        /// <summary>
        /// Hashed dictionaries and sets still hold the originals' hash codes and buckets once their
        /// keys are copied, so their entries are filed afresh under the copies' own hash codes.
        /// Null for other types, and for keys of a shared type, which are not copied.
        /// </summary>
        private static Action<object> Refiler(Type t)
        {
            bool set = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(HashSet<>);
            if (!set && !typeof(IDictionary).IsAssignableFrom(t)) return null;
            Type key = set ? t.GetGenericArguments()[0] : t.GetInterface(typeof(IDictionary<,>).Name)?.GetGenericArguments()[0];
            if (key != null && Shared(key)) return null;
            if (set)
            {
                MethodInfo clear = t.GetMethod("Clear"), add = t.GetMethod("Add");
                return c =>
                {
                    var items = new List<object>();
                    foreach (object x in (IEnumerable)c) items.Add(x);
                    clear.Invoke(c, null);
                    foreach (object x in items) add.Invoke(c, new[] { x });
                };
            }
            return c =>
            {
                var d = (IDictionary)c;
                if (d.IsReadOnly) return;
                var entries = new DictionaryEntry[d.Count];
                d.CopyTo(entries, 0);
                d.Clear();
                foreach (var e in entries) d.Add(e.Key, e.Value);
            };
        }
        /// <summary>
        /// Copy, the public static method that the compiled expressions call.
        /// </summary>
        private static readonly MethodInfo CopyMi = typeof(LHDeepClone).GetMethod(nameof(Copy));
    }
}
