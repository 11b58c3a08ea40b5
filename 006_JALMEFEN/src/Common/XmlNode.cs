/*
 * Builds a small in-memory XML tree. The abstract base keeps the node type, an optional child list
 * and a parent link. Each sealed subclass fixes its XmlNodeType and its Value: the text for text,
 * comment and attribute nodes, and null for element, end-element and none nodes. Only elements and
 * attributes accept children. AppendChild stores the child and points it back at its new parent,
 * and enumerating a node yields its direct children only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using JetBrains.Annotations;

namespace JALMEFEN.Common
{
	public abstract class PXXmlNode : IEnumerable<PXXmlNode>
	{
		[NotNull]
		private static readonly IList<PXXmlNode> _empty = new List<PXXmlNode>(0);
		private readonly XmlNodeType _type;
        private readonly IList<PXXmlNode> _childs;
        private PXXmlNode _parent;

        protected PXXmlNode(XmlNodeType type)
		{
			_type = type;
			// AllowChilds is virtual and is read here before the subclass constructor body runs;
			// this works because every override returns a constant.
			if(AllowChilds)
				_childs = new List<PXXmlNode>();
		}

		[CanBeNull]
		public abstract string Value { get;}

		protected virtual bool AllowChilds
		{
			get { return false; }
		}

		public XmlNodeType NodeType
		{
			get { return _type; }
		}

		/// <summary>
		/// Null until the node is passed to AppendChild.
		/// </summary>
		public PXXmlNode ParrentNode
		{
			get { return _parent; }
		}

		public IEnumerator<PXXmlNode> GetEnumerator()
		{
			return Childs.GetEnumerator();
		}

		public override string ToString()
		{
			// Null for element, end-element and none nodes, since their Value is null.
			return Value;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// The node is not removed from any earlier parent. Appending it to a second parent lists
		/// it under both, with ParrentNode set to the last one.
		/// </summary>
		public void AppendChild([NotNull]PXXmlNode node)
		{
			if (!AllowChilds)
				throw new NotSupportedException();
            _childs.Add(node);
			node._parent = this;
		}

		private IList<PXXmlNode> Childs
		{
			get { return _childs ?? _empty; }
		}
	}

	public abstract class PXXmlNodeWithName : PXXmlNode
	{
		private readonly string _name;

				
		protected PXXmlNodeWithName([NotNull]string name, XmlNodeType type)
			: base(type)
		{
			_name = name;
		}

		[NotNull]
		public string Name
		{
			get { return _name; }
		}
	}


	public sealed class PXXmlText : PXXmlNode
	{
		[NotNull]
		private readonly string _value;

		public PXXmlText([NotNull]string value) : base(XmlNodeType.Text)
		{
			_value = value;
		}

		public override string Value
		{
			get { return _value; }
		}
	}

    public sealed class PXXmlComment : PXXmlNode
    {
        [NotNull]
        private readonly string _value;

        public PXXmlComment([NotNull]string value)
            : base(XmlNodeType.Comment)
        {
            _value = value;
        }

        public override string Value
        {
            get { return _value; }
        }
    }

	public sealed class PXXmlElement : PXXmlNodeWithName
	{
		public PXXmlElement([NotNull] string name)
			: base(name, XmlNodeType.Element)
		{

		}

		public override string Value
		{
			get { return null;}
		}

		protected override bool AllowChilds
		{
			get { return true; }
		}
	}

	public sealed class PXXmlEndElement : PXXmlNodeWithName
	{
		public PXXmlEndElement([NotNull] string name)
			: base(name, XmlNodeType.EndElement)
		{

		}

		public override string Value
		{
			get { return null; }
		}
	}


	public sealed class PXXmlNone : PXXmlNode
	{
		public PXXmlNone()
			: base(XmlNodeType.None)
		{

		}

		public override string Value
		{
			get { return null; }
		}
	}


	public sealed class PXXmlAttribute : PXXmlNodeWithName
	{
		[NotNull]
		private readonly string _value;

		public PXXmlAttribute([NotNull]string name, [NotNull]string value)
			: base(name, XmlNodeType.Attribute)
		{
			_value = value;
		}

		public override string Value
		{
			get { return _value; }
		}

		protected override bool AllowChilds
		{
			get { return true; }
		}
	}
}
