// Stand-in for the CAD program's SDK (RhinoCommon): the document's object, layer, group, block,
// view, string, hatch pattern and dimension style tables, held in memory.
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc) => _doc = doc;

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.Where(o => !o.IsDeleted).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal RhinoObject Add(RhinoObject obj)
        {
            _objects.Add(obj);
            return obj;
        }

        internal Guid Add(GeometryBase geometry, ObjectAttributes attributes) =>
            Add(new RhinoObject(_doc, geometry, attributes?.Duplicate())).Id;

        public RhinoObject FindId(Guid id) => this.FirstOrDefault(o => o.Id == id);

        public RhinoObject Find(Guid objectId) => FindId(objectId);

        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) => this.Where(o => (typeFilter & o.ObjectType) != 0).ToList();

        /// <summary>Places a block instance; an unknown or deleted definition gives Guid.Empty.</summary>
        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes = null)
        {
            var definition = _doc.InstanceDefinitions[instanceDefinitionIndex];
            return definition == null ? Guid.Empty : Add(new InstanceObject(_doc, new InstanceReferenceGeometry(definition, instanceXform), attributes?.Duplicate())).Id;
        }

        public RhinoObject[] FindByGroup(int groupIndex) => this.Where(o => o.Attributes.Groups.Contains(groupIndex)).ToArray();

        public RhinoObject[] FindByUserString(string key, string value, bool caseSensitive) =>
            FindByUserString(key, value, caseSensitive, false, true, ObjectType.AnyObject);

        /// <summary>Objects whose user text (on the attributes and/or the geometry) has the key
        /// with a value matching the pattern, where "*" matches any run of characters.</summary>
        public RhinoObject[] FindByUserString(string key, string value, bool caseSensitive, bool searchGeometry, bool searchAttributes, ObjectType filter)
        {
            var options = caseSensitive ? System.Text.RegularExpressions.RegexOptions.None : System.Text.RegularExpressions.RegexOptions.IgnoreCase;
            var pattern = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(value ?? "").Replace("\\*", ".*") + "$", options);
            bool Matches(string found) => found != null && pattern.IsMatch(found);
            return this.Where(o => (filter & o.ObjectType) != 0)
                       .Where(o => (searchAttributes && Matches(o.Attributes.GetUserString(key))) ||
                                   (searchGeometry && Matches(o.Geometry.GetUserString(key))))
                       .ToArray();
        }

        /// <summary>
        /// This stub ignores includeLights and includeGrips and returns every selected object; in
        /// RhinoCommon these arguments decide whether selected lights and grips are included.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => this.Where(o => o.Selected).ToList();

        public int UnselectAll()
        {
            var selected = this.Where(o => o.Selected).ToList();
            selected.ForEach(o => o.Selected = false);
            return selected.Count;
        }

        public Guid Transform(ObjRef objref, Transform xform, bool deleteOriginal) => Transform(objref.Object(), xform, deleteOriginal);

        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal) => Transform(FindId(objectId), xform, deleteOriginal);

        /// <summary>Moves the object in place (it keeps its id), or adds a moved copy; objects on a
        /// locked layer are not changed and give Guid.Empty.</summary>
        public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal)
        {
            if (obj == null || obj.IsDeleted) return Guid.Empty;
            var layer = obj.Attributes.LayerIndex >= 0 && obj.Attributes.LayerIndex < _doc.Layers.Count ? _doc.Layers[obj.Attributes.LayerIndex] : null;
            if (layer?.IsLocked == true) return Guid.Empty;

            _doc.OnBeforeTransform([obj], xform, !deleteOriginal);
            var target = obj;
            if (!deleteOriginal)
            {
                target = CreateLike(obj, obj.Geometry.Duplicate(), obj.Attributes.Duplicate());
                Add(target);
            }
            target.Geometry.Transform(xform);
            return target.Id;
        }

        internal RhinoObject CreateLike(RhinoObject source, GeometryBase geometry, ObjectAttributes attributes) => Create(geometry, attributes);

        /// <summary>The object kind that holds the geometry.</summary>
        internal RhinoObject Create(GeometryBase geometry, ObjectAttributes attributes) => geometry switch
        {
            InstanceReferenceGeometry reference => new InstanceObject(_doc, reference, attributes),
            DetailView detail => new DetailViewObject(_doc, detail, attributes),
            _ => new RhinoObject(_doc, geometry, attributes)
        };

        public bool Delete(RhinoObject obj, bool quiet)
        {
            if (obj == null || obj.IsDeleted) return false;
            obj.IsDeleted = true;
            obj.Selected = false;
            return true;
        }

        public bool Delete(Guid objectId, bool quiet) => Delete(FindId(objectId), quiet);

        public int Delete(IEnumerable<Guid> objectIds, bool quiet) => objectIds.Count(id => Delete(FindId(id), quiet));

        /// <summary>Removes the object from the document for good.</summary>
        public bool Purge(RhinoObject obj) => obj != null && _objects.Remove(obj);

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || newAttributes == null) return false;
            obj.Attributes = newAttributes.Duplicate();
            return true;
        }

        public Guid AddLine(Point3d from, Point3d to, ObjectAttributes attributes) => Add(new LineCurve(from, to), attributes);

        public Guid AddText(TextEntity text, ObjectAttributes attributes) => string.IsNullOrEmpty(text?.PlainText) ? Guid.Empty : Add(text, attributes);

        public Guid AddHatch(Hatch hatch, ObjectAttributes attributes) => hatch == null ? Guid.Empty : Add(hatch, attributes);

        public Guid AddClippingPlane(Plane plane, double uMagnitude, double vMagnitude, IEnumerable<Guid> clippedViewportIds, ObjectAttributes attributes)
        {
            var surface = new ClippingPlaneSurface(plane, uMagnitude, vMagnitude) { ViewportIds = clippedViewportIds.ToList() };
            return Add(surface, attributes);
        }
    }

    public class LayerTable : IEnumerable<Layer>
    {
        private readonly RhinoDoc _doc;
        private readonly List<Layer> _layers = new List<Layer>();

        internal LayerTable(RhinoDoc doc) => _doc = doc;

        public int Count => _layers.Count;
        public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index] : null;

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Adds the layer under its parent; a name already used under that parent gives -1.</summary>
        public int Add(Layer layer)
        {
            if (string.IsNullOrWhiteSpace(layer?.Name)) return -1;
            var parent = _layers.FirstOrDefault(l => l.Id == layer.ParentLayerId);
            layer.FullPath = parent == null ? layer.Name : parent.FullPath + "::" + layer.Name;
            if (FindByFullPath(layer.FullPath, -1) >= 0) return -1;
            layer.Index = _layers.Count;
            layer.SortIndex = layer.Index;
            _layers.Add(layer);
            return layer.Index;
        }

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            var layer = _layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
            return layer?.Index ?? notFoundReturnValue;
        }

        /// <summary>
        /// This stub copies only name, colour, visibility and lock state, while RhinoCommon's
        /// Modify applies all of the new layer settings.
        /// </summary>
        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            var layer = this[layerIndex];
            if (layer == null || newSettings == null) return false;
            layer.Name = newSettings.Name;
            layer.Color = newSettings.Color;
            layer.IsVisible = newSettings.IsVisible;
            layer.IsLocked = newSettings.IsLocked;
            return true;
        }
    }

    public class GroupTable
    {
        private readonly List<Group> _groups = new List<Group>();

        public Group FindName(string groupName) => _groups.FirstOrDefault(g => string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase));

        public int Add(string groupName)
        {
            if (FindName(groupName) != null) return -1;
            _groups.Add(new Group { Index = _groups.Count, Name = groupName });
            return _groups.Count - 1;
        }

        internal Group this[int index] => _groups[index];
        internal IEnumerable<string> Names => _groups.Select(g => g.Name);
    }

    public class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        private readonly RhinoDoc _doc;
        private readonly List<InstanceDefinition> _definitions = new List<InstanceDefinition>();

        internal InstanceDefinitionTable(RhinoDoc doc) => _doc = doc;

        public IEnumerator<InstanceDefinition> GetEnumerator() => _definitions.Where(d => !d.IsDeleted).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public InstanceDefinition this[int index] => index >= 0 && index < _definitions.Count ? _definitions[index] : null;

        public InstanceDefinition[] GetList(bool ignoreDeleted) => _definitions.Where(d => !ignoreDeleted || !d.IsDeleted).ToArray();

        public InstanceDefinition Find(string instanceDefinitionName) =>
            _definitions.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

        internal InstanceDefinition Add(string name, IEnumerable<RhinoObject> members)
        {
            var definition = new InstanceDefinition { Name = name, Index = _definitions.Count };
            SetMembers(definition, members);
            _definitions.Add(definition);
            return definition;
        }

        /// <summary>A new definition of the shapes; a name in use gives -1.</summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (string.IsNullOrWhiteSpace(name) || Find(name) != null) return -1;
            var moveToBase = Transform.Translation(Point3d.Origin - basePoint);
            return Add(name, Members(geometry.Select(g => { var copy = g.Duplicate(); copy.Transform(moveToBase); return copy; }), attributes)).Index;
        }

        public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
        {
            var definition = this[idefIndex];
            if (definition == null || definition.IsDeleted) return false;
            SetMembers(definition, Members(newGeometry.Select(g => g.Duplicate()), newAttributes));
            return true;
        }

        /// <summary>Marks the definition deleted, with its placed instances when asked.</summary>
        public bool Delete(int idefIndex, bool deleteReferences, bool quiet)
        {
            var definition = this[idefIndex];
            if (definition == null || definition.IsDeleted) return false;
            var instances = _doc.Objects.OfType<InstanceObject>().Where(o => o.InstanceDefinition == definition).ToList();
            if (instances.Count > 0 && !deleteReferences) return false;
            instances.ForEach(o => _doc.Objects.Delete(o, quiet));
            definition.IsDeleted = true;
            return true;
        }

        /// <summary>
        /// This stub ignores updateType and quiet and only stores the path, whereas RhinoCommon
        /// uses the update type to set how the definition is linked.
        /// </summary>
        public bool ModifySourceArchive(int idefIndex, FileIO.FileReference sourceArchive, InstanceDefinitionUpdateType updateType, bool quiet)
        {
            var definition = this[idefIndex];
            if (definition == null || definition.IsDeleted || sourceArchive == null) return false;
            definition.SourceArchive = sourceArchive.FullPath;
            return true;
        }

        /// <summary>Reads the linked file (the stand-in's document format) into the definition: its
        /// model objects become the members, on layers of the same full path, and the blocks they
        /// use come along.</summary>
        public bool UpdateLinkedInstanceDefinition(int idefIndex, string filename, bool updateNestedLinks, bool quiet)
        {
            // This stub never reads updateNestedLinks, whereas RhinoCommon uses it to decide
            // whether nested linked blocks are refreshed too.
            var definition = this[idefIndex];
            if (definition == null || definition.IsDeleted || !File.Exists(filename)) return false;
            var source = RhinoDoc.ReadDetached(filename);
            var members = source.Objects.Where(o => o.Attributes.Space == ActiveSpace.ModelSpace)
                                .Select(o => Import(source, o)).ToList();
            SetMembers(definition, members);
            return true;
        }

        private RhinoObject Import(RhinoDoc source, RhinoObject obj)
        {
            var attributes = obj.Attributes.Duplicate();
            attributes.LayerIndex = FileIO.DocumentFile.LayerIndex(_doc, source.Layers[obj.Attributes.LayerIndex]?.FullPath);
            var geometry = obj.Geometry.Duplicate();
            if (geometry is InstanceReferenceGeometry reference)
            {
                var nested = reference.Definition;
                reference.Definition = Find(nested.Name) ?? Add(nested.Name, nested.GetObjects().Select(o => Import(source, o)).ToList());
            }
            return _doc.Objects.Create(geometry, attributes);
        }

        private List<RhinoObject> Members(IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            var attributeList = attributes?.ToList() ?? [];
            return geometry.Select((g, i) => _doc.Objects.Create(g, (i < attributeList.Count ? attributeList[i] : null)?.Duplicate())).ToList();
        }

        private static void SetMembers(InstanceDefinition definition, IEnumerable<RhinoObject> members)
        {
            definition.Members.Clear();
            foreach (var member in members)
            {
                member.IsInstanceDefinitionGeometry = true;
                definition.Members.Add(member);
            }
        }
    }

    public class ViewTable : IEnumerable<RhinoView>
    {
        private readonly RhinoDoc _doc;
        internal readonly List<RhinoView> Views = new List<RhinoView>();

        internal ViewTable(RhinoDoc doc) => _doc = doc;

        public RhinoView ActiveView { get; set; }
        public bool RedrawEnabled { get; set; } = true;

        /// <summary>
        /// This stub only stores the flag, whereas in RhinoCommon re-enabling with redrawDocument
        /// set also redraws the document.
        /// </summary>
        public void EnableRedraw(bool enable, bool redrawDocument, bool redrawLayers) => RedrawEnabled = enable;

        public IEnumerator<RhinoView> GetEnumerator() => Views.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal RhinoView Add(RhinoView view)
        {
            Views.Add(view);
            ActiveView ??= view;
            return view;
        }

        public RhinoPageView[] GetPageViews() => Views.OfType<RhinoPageView>().ToArray();

        /// <summary>The model view whose main viewport has the name (case-sensitive, as in the host).</summary>
        public RhinoView Find(string mainViewportName, bool compareCase) =>
            Views.Where(v => v is not RhinoPageView)
                 .FirstOrDefault(v => string.Equals(v.MainViewport.Name, mainViewportName, compareCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// This stub does nothing here, unlike RhinoCommon, where Redraw redraws all of the
        /// document's views.
        /// </summary>
        public void Redraw() { }
    }

    /// <summary>Document strings; a key "section\entry" belongs to a section.</summary>
    public class StringTable
    {
        private readonly List<KeyValuePair<string, string>> _entries = new List<KeyValuePair<string, string>>();

        public int Count => _entries.Count;

        public string GetKey(int i) => _entries[i].Key;
        public string GetValue(int i) => _entries[i].Value;
        public string GetValue(string key) => _entries.FirstOrDefault(e => e.Key == key).Value;
        public string GetValue(string section, string entry) => GetValue(section + "\\" + entry);

        public string[] GetSectionNames() => _entries.Where(e => e.Key.Contains('\\')).Select(e => e.Key.Split('\\')[0]).Distinct().ToArray();

        public string[] GetEntryNames(string section) =>
            _entries.Where(e => e.Key.StartsWith(section + "\\", StringComparison.Ordinal)).Select(e => e.Key.Substring(section.Length + 1)).ToArray();

        public string SetString(string key, string value)
        {
            int index = _entries.FindIndex(e => e.Key == key);
            var old = index >= 0 ? _entries[index].Value : null;
            if (index >= 0) _entries[index] = new KeyValuePair<string, string>(key, value);
            else _entries.Add(new KeyValuePair<string, string>(key, value));
            return old;
        }
    }

    public class HatchPatternTable : IEnumerable<HatchPattern>
    {
        private readonly List<HatchPattern> _patterns = new List<HatchPattern>();

        public IEnumerator<HatchPattern> GetEnumerator() => _patterns.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public HatchPattern FindName(string name) => _patterns.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public int Add(HatchPattern pattern)
        {
            if (pattern == null || FindName(pattern.Name) != null) return -1;
            pattern.Index = _patterns.Count;
            _patterns.Add(pattern);
            return pattern.Index;
        }
    }

    public class DimStyleTable
    {
        public DimensionStyle Current { get; } = new DimensionStyle();
    }
}
