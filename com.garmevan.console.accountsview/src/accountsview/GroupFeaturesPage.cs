/*
 * Builds a page of check buttons, one for each fixed feature id that the parent offers with a
 * positive total, and later sets their state from a group's own feature records. The constructor
 * matches every parent feature struct against the FeatureLicences table. LoadFeatureValues only
 * touches buttons the constructor created, so it must run after it. Each struct is read by the
 * keys "name", "constant", "total" and "assigned" and cast straight to string or int.
 */
using System.Collections.Generic;
using System.Linq;
using CookComputing.XmlRpc;
using Gtk;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.accountsview
{
	/// <summary>
	/// Provides the GUI controls to manage a Group's features;
	/// </summary>
	public class GroupFeaturesPage : PropertiesPage
	{
		public HBox featureInstructionHBox;

        /// <summary>
        /// Pairs a fixed feature id with the check button made for it; Button stays null unless
        /// some parent feature matched.
        /// </summary>
        internal class FeatureLicence {

            public int Id { get; }
            public CheckButton Button { get; private set; }

            public FeatureLicence(int id) {
                Id = id;
                Button = null;
            }

            /// <summary>
            /// Only the first match with a positive total creates the button, and later calls
            /// return at once, so a duplicate constant never replaces it. A match with total 0
            /// leaves Button null, so a later struct with the same id and total 1 can still create
            /// it.
            /// </summary>
            internal void Match(string name, int featureId, int total) {
                if( Button != null) return;
                if (featureId == Id && total > 0) {
                    Button = new CheckButton(name);
                }
            }


        }

            /// <summary>
            /// The order of this table, not the order of the parent list, decides the order in
            /// which buttons are packed.
            /// </summary>
            internal readonly FeatureLicence[] FeatureLicences = { 
			new FeatureLicence(75),
			new FeatureLicence(77),
			new FeatureLicence(82),
			new FeatureLicence(90),
			new FeatureLicence(93),
			new FeatureLicence(107),
			new FeatureLicence(124),
			new FeatureLicence(131),
			new FeatureLicence(133),
			new FeatureLicence(110),
			new FeatureLicence(113),
			new FeatureLicence(114),
			new FeatureLicence(115),
			new FeatureLicence(116),
			new FeatureLicence(117),
			new FeatureLicence(118),
			new FeatureLicence(119),
			new FeatureLicence(122),
			new FeatureLicence(123),
		};

		
		public GroupFeaturesPage(List<XmlRpcStruct> features)
			: this(false, 5, features)
		{
		}	
		
		public GroupFeaturesPage(bool homogeneous, int spacing, List<XmlRpcStruct> parentFeatures)
			: base(homogeneous, spacing)
		{
			Label label;
			
			VBox mainVBox = new VBox(false, 5);

			// All is true on an empty list, so a parent with no features also gets the "No
			// features available" title.
			WrapLabel titleLabel = new WrapLabel
			{
			    Markup = parentFeatures.All(feature => (int)feature["total"] <= 0) 
                    ? "<b>No features available</b>" : "<b>Enable features</b>"
			};
			mainVBox.PackStart(titleLabel, false, false,0);

            featureInstructionHBox = new HBox(false, 5);
			label = new Label(parentFeatures.All(feature => (int)feature["total"] <= 0)
			        ? "No features are currently available for this Group."
                    : "Please select the features your would like to enable for this Group.");
			featureInstructionHBox.PackStart(label, false, false, 0);
			mainVBox.PackStart(featureInstructionHBox, false, false, 0);

		    // Every parent feature is offered to each of the 19 table entries; entries whose id
		    // differs ignore it.
		    foreach (var feature in parentFeatures) {
		        foreach (var item in FeatureLicences) {
		            item.Match((string)feature["name"], (int)feature["constant"], (int)feature["total"]);
		        }
		    }

            foreach (var featureLicence in FeatureLicences) {
                var checkButton = featureLicence.Button;
                // Ids the parent did not offer with a positive total get no widget.
                if (checkButton == null)continue;
                mainVBox.PackStart(checkButton, false, false, 0);
            }

            PackStart(mainVBox);
		}

		/// <summary>
		/// Sets buttons from the group's own features; records whose constant has no button are
		/// skipped.
		/// </summary>
		public void LoadFeatureValues(List<XmlRpcStruct> groupFeatures, bool readOnly)
		{
			foreach (XmlRpcStruct @struct in groupFeatures)
			{
				int @const = (int) @struct["constant"];
				foreach (FeatureLicence featureLicence in FeatureLicences)
				{
				    var checkButton = featureLicence.Button;
				    if (checkButton == null || featureLicence.Id != @const) continue;
				    checkButton.Active = (int) @struct["total"] > 0;
				    // Example: total 3 and assigned 2 gives a checked, greyed button that can't be
				    // cleared; total 0 gives an unchecked button that stays editable unless
				    // readOnly.
				    checkButton.Sensitive = ((int) @struct["assigned"] <= 0 || !checkButton.Active) && !readOnly;
                }
			}
		}


	}
}
