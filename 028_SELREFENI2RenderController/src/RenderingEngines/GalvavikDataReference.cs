/*
 * Base for the scene data references. It splits the reference name and the optional template into
 * the scene-tree parts that subclasses put into their commands, and it offers do-nothing load and
 * update hooks to override. The scene path and template reference name are not parsed and stay
 * null until they are set.
 */
using System;
using SELREFEN.Util.Logging;

namespace SELREFEN.I2.RenderController.RenderingEngines
{
	public abstract class GalvavikDataReference : DataReference
	{
		// Specific parameter.
		private string refType;

		private string refData;

		private string refContainer;

		private string templateSrc;

		private string templateDst;

		private string templateName;

		private string templateRefName;

		private string galvavikScenePath;

		public override abstract object Clone();

		public GalvavikDataReference(string name, string type, string key, string template) :
			base(name, type, key, template)
		{
			// Exactly four dot-separated parts are required: "a.b.c.d" gives type a, data b and
			// container c. Any other count throws.
			string[] pieces = name.Split('.');
			if (pieces.Length != 4)
			{
				throw new ArgumentException(string.Format("Invalid DataReference: Reference name {0} requires four parts.", name));
			}
			else
			{
				refType = pieces[0];
				refData = pieces[1];
				refContainer = pieces[2];
				if (!String.IsNullOrEmpty(template))
				{
					// A template must have the form "destination.name". The copy source is the
					// reference's own container, so "panel.x" with container c copies c to panel.
					string[] bits = template.Split('.');
					if (bits.Length != 2)
					{
						throw new ArgumentException(string.Format("Invalid DataReference: Template name '{0}' requires two parts.", template));
					}
					else
					{
						templateSrc = refContainer;
						templateDst = bits[0];
						templateName = bits[1];
					}
				}
			}
		}

		/// <summary>
		/// Copies every Galvavik field, including the two set after construction, so clones keep
		/// their scene path.
		/// </summary>
		public GalvavikDataReference(GalvavikDataReference v) :
			base(v)
		{
			refType = v.refType;
			refData = v.refData;
			refContainer = v.refContainer;
			templateSrc = v.templateSrc;
			templateDst = v.templateDst;
			templateName = v.templateName;
			templateRefName = v.templateRefName;
			galvavikScenePath = v.galvavikScenePath;
		}

		public string RefType
		{
			get { return refType; }
		}

		public string RefData
		{
			get { return refData; }
		}

		public string RefContainer
		{
			get { return refContainer; }
		}

		public string TemplateName
		{
			get { return templateName; }
		}

		public string TemplateSource
		{
			get { return templateSrc; }
		}

		public string TemplateDestination
		{
			get { return templateDst; }
		}

		public string TemplateRefName
		{
			get { return templateRefName; }
			set { templateRefName = value; }
		}

		public string GalvavikScenePath
		{
			get { return galvavikScenePath; }
			set { galvavikScenePath = value; }
		}

		public virtual void ExecuteLoadCommands()
		{
		}

		public virtual void ExecuteLoadCommands(Playlist p)
		{
			// The playlist is ignored, so overriding the parameterless version covers both calls.
			ExecuteLoadCommands();
		}

		public virtual void Update(bool immediateReplace)
		{
		}
	}
}
