/*
 * Generic fluent base for building Mass subclasses. The self-referencing TBuilder parameter makes
 * each With method return the concrete builder type, so subclass-specific methods stay reachable
 * in a chain. Every method writes straight into one Mass instance created with the builder, so
 * Mass's property-change side effects run while building.
 */
using System;
using LanriLor.Constants;
using Rhino;
using Rhino.Geometry;

namespace LanriLor.Models
{
    public abstract class MassBuilder<TBuilder, T>
        where TBuilder : MassBuilder<TBuilder, T>
        where T : Mass, new()
    {
        /// <summary>
        /// There is one instance per builder, and Build returns this same object each time. Any
        /// With call made after Build changes the mass that was already returned.
        /// </summary>
        protected readonly T _mass = new();

        protected TBuilder This => (TBuilder)this;

        public TBuilder WithRhinoDoc(RhinoDoc doc)
        {
            _mass.Doc = doc;
            return This;
        }

        public TBuilder WithId(Guid id)
        {
            _mass.Id = id;
            return This;
        }

        public TBuilder WithType(CargoType type)
        {
            _mass.CargoType = type;
            return This;
        }

        public TBuilder WithItems(string items)
        {
            _mass.Items = items;
            return This;
        }

        public TBuilder WithDescription(string description)
        {
            _mass.Description = description;
            return This;
        }

        public TBuilder WithBlockName(string blockName)
        {
            _mass.BlockName = blockName;
            return This;
        }

        public TBuilder WithWeight(double weight)
        {
            _mass.Weight = weight;
            return This;
        }

        public TBuilder WithDimensions(double l, double w, double h)
        {
            _mass.Length = l;
            _mass.Width = w;
            _mass.Height = h;
            return This;
        }

        public TBuilder WithLocalCog(Point3d localCog)
        {
            _mass.LocalCog = localCog;
            return This;
        }

        /// <summary>
        /// Setting WorldCog triggers Mass's onboard check, which reads the document and Id, so
        /// WithRhinoDoc and WithId need to come before this call. A later WithLoaded overrides the
        /// computed result.
        /// </summary>
        public TBuilder WithWorldCog(Point3d worldCog)
        {
            _mass.WorldCog = worldCog;
            return This;
        }

        public TBuilder WithLoaded(bool loaded)
        {
            _mass.Loaded = loaded;
            return This;
        }

        /// <summary>
        /// Virtual so a derived builder can finish or check the mass before returning it.
        /// </summary>
        public virtual T Build() => _mass;
    }
}
