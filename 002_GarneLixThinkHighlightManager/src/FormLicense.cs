/*
 * Collects registrant details and a license choice, checks them, posts them as form-encoded fields
 * to the address in Core.URL_ACTIVATION, and stores the license returned in the reply on the SQL
 * Server instance through the connection passed in. The constructor keeps the connection and
 * device identifier, then binds the country and license lists. Changing the license type switches
 * whether the product key box can be edited. Activate runs in a fixed order: validate, disable the
 * inputs, upload, re-enable the inputs, read the reply for an error message, and only when there
 * is none write the license and close with OK. Paint draws an etched separator above the bottom
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Drawing;

namespace GarneLix.ThinkHighlight.Manager
{
	/// <summary>
	/// Provides a method to interact with end users for product license activation.
	/// </summary>
	public partial class FormLicense : Form
	{
		#region Fields

		/// <summary>
		/// Used only after a successful activation, to write the license. The form never opens,
		/// closes or disposes it, so the caller must pass a connection that is already open,
		/// because ExecuteNonQuery needs one.
		/// </summary>
		private readonly SqlConnection _cn;
		/// <summary>
		/// Sent to the server as the "key" field in "N" format, which is 32 hex digits with no
		/// hyphens.
		/// </summary>
		private readonly Guid _guid;

		#endregion

		#region Constructors

		/// <summary>
		/// Default constructor.
		/// </summary>
		/// <param name="cn"> The connection. </param>
		/// <param name="guid"> A value that identifies the computing device. </param>
		public FormLicense(SqlConnection cn, Guid guid)
		{
			//
			// From designer.
			//
			InitializeComponent();

			//
			// Set default.
			//
			_cn = cn;
			_guid = guid;
			//
			// Get country list.
			//
			comboBoxCountry.DataSource = GetCountries();
			// Clearing the selection after binding leaves the country empty. Unless the user picks
			// one, SelectedValue stays null and the "country" field is sent as an empty string.
			comboBoxCountry.SelectedIndex = -1;
			// With index 0 the evaluation entry is selected. Its identifier is not Guid.Empty, so
			// the product key box stays disabled, as the designer created it.
			comboBoxLicense.DataSource = GetLicenses();
			comboBoxLicense.SelectedIndex = 0;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Builds a new list on each call, pairing a short code with a display name. The combo
		/// shows Value and returns the short Key as SelectedValue, which the activate handler casts
		/// back to short. The combo is not sorted, so this list order is the order the user sees.
		/// </summary>
		private List<KeyValuePair<short, string>> GetCountries()
		{
			// Each pair is written out by hand. Adding a country means adding one line with a code
			// that fits in a short.
			return new List<KeyValuePair<short, string>>
			{
				new KeyValuePair<short, string>( 4, "Afghanistan"),
				new KeyValuePair<short, string>( 248, "Aland Islands" ) ,
				new KeyValuePair<short, string>( 8, "Albania" ) ,
				new KeyValuePair<short, string>( 12, "Algeria" ) ,
				new KeyValuePair<short, string>( 16, "American Samoa" ) ,
				new KeyValuePair<short, string>( 20, "Andorra" ) ,
				new KeyValuePair<short, string>( 24, "Angola" ) ,
				new KeyValuePair<short, string>( 660, "Anguilla" ) ,
				new KeyValuePair<short, string>( 10, "Antarctica" ) ,
				new KeyValuePair<short, string>( 28, "Antigua and Barbuda" ) ,
				new KeyValuePair<short, string>( 32, "Argentina" ) ,
				new KeyValuePair<short, string>( 51, "Armenia" ) ,
				new KeyValuePair<short, string>( 533, "Aruba" ) ,
				new KeyValuePair<short, string>( 36, "Australia" ) ,
				new KeyValuePair<short, string>( 40, "Austria" ) ,
				new KeyValuePair<short, string>( 31, "Azerbaijan" ) ,
				new KeyValuePair<short, string>( 44, "Bahamas" ) ,
				new KeyValuePair<short, string>( 48, "Bahrain" ) ,
				new KeyValuePair<short, string>( 50, "Bangladesh" ) ,
				new KeyValuePair<short, string>( 52, "Barbados" ) ,
				new KeyValuePair<short, string>( 112, "Belarus" ) ,
				new KeyValuePair<short, string>( 56, "Belgium" ) ,
				new KeyValuePair<short, string>( 84, "Belize" ) ,
				new KeyValuePair<short, string>( 204, "Benin" ) ,
				new KeyValuePair<short, string>( 60, "Bermuda" ) ,
				new KeyValuePair<short, string>( 64, "Bhutan" ) ,
				new KeyValuePair<short, string>( 68, "Bolivia, Plurinational State of" ) ,
				new KeyValuePair<short, string>( 535, "Bonaire, Sint Eustatius and Saba" ) ,
				new KeyValuePair<short, string>( 70, "Bosnia and Herzegovina" ) ,
				new KeyValuePair<short, string>( 72, "Botswana" ) ,
				new KeyValuePair<short, string>( 74, "Bouvet Island" ) ,
				new KeyValuePair<short, string>( 76, "Brazil" ) ,
				new KeyValuePair<short, string>( 86, "British Indian Ocean Territory" ) ,
				new KeyValuePair<short, string>( 96, "Brunei Darussalam" ) ,
				new KeyValuePair<short, string>( 100, "Bulgaria" ) ,
				new KeyValuePair<short, string>( 854, "Burkina Faso" ) ,
				new KeyValuePair<short, string>( 108, "Burundi" ) ,
				new KeyValuePair<short, string>( 116, "Cambodia" ) ,
				new KeyValuePair<short, string>( 120, "Cameroon" ) ,
				new KeyValuePair<short, string>( 124, "Canada" ) ,
				new KeyValuePair<short, string>( 132, "Cape Verde" ) ,
				new KeyValuePair<short, string>( 136, "Cayman Islands" ) ,
				new KeyValuePair<short, string>( 140, "Central African Republic" ) ,
				new KeyValuePair<short, string>( 148, "Chad" ) ,
				new KeyValuePair<short, string>( 830, "Channel Islands" ) ,
				new KeyValuePair<short, string>( 152, "Chile" ) ,
				new KeyValuePair<short, string>( 156, "China" ) ,
				new KeyValuePair<short, string>( 162, "Christmas Island" ) ,
				new KeyValuePair<short, string>( 166, "Cocos (Keeling) Islands" ) ,
				new KeyValuePair<short, string>( 170, "Colombia" ) ,
				new KeyValuePair<short, string>( 174, "Comoros" ) ,
				new KeyValuePair<short, string>( 178, "Congo" ) ,
				new KeyValuePair<short, string>( 180, "Congo, the Democratic Republic of the" ) ,
				new KeyValuePair<short, string>( 184, "Cook Islands" ) ,
				new KeyValuePair<short, string>( 188, "Costa Rica" ) ,
				new KeyValuePair<short, string>( 384, "Cote d'Ivoire !Côte d'Ivoire" ) ,
				new KeyValuePair<short, string>( 191, "Croatia" ) ,
				new KeyValuePair<short, string>( 192, "Cuba" ) ,
				new KeyValuePair<short, string>( 531, "Curaçao" ) ,
				new KeyValuePair<short, string>( 196, "Cyprus" ) ,
				new KeyValuePair<short, string>( 203, "Czech Republic" ) ,
				new KeyValuePair<short, string>( 208, "Denmark" ) ,
				new KeyValuePair<short, string>( 262, "Djibouti" ) ,
				new KeyValuePair<short, string>( 212, "Dominica" ) ,
				new KeyValuePair<short, string>( 214, "Dominican Republic" ) ,
				new KeyValuePair<short, string>( 218, "Ecuador" ) ,
				new KeyValuePair<short, string>( 818, "Egypt" ) ,
				new KeyValuePair<short, string>( 222, "El Salvador" ) ,
				new KeyValuePair<short, string>( 226, "Equatorial Guinea" ) ,
				new KeyValuePair<short, string>( 232, "Eritrea" ) ,
				new KeyValuePair<short, string>( 233, "Estonia" ) ,
				new KeyValuePair<short, string>( 231, "Ethiopia" ) ,
				new KeyValuePair<short, string>( 238, "Falkland Islands (Malvinas)" ) ,
				new KeyValuePair<short, string>( 234, "Faroe Islands" ) ,
				new KeyValuePair<short, string>( 242, "Fiji" ) ,
				new KeyValuePair<short, string>( 246, "Finland" ) ,
				new KeyValuePair<short, string>( 250, "France" ) ,
				new KeyValuePair<short, string>( 254, "French Guiana" ) ,
				new KeyValuePair<short, string>( 258, "French Polynesia" ) ,
				new KeyValuePair<short, string>( 260, "French Southern Territories" ) ,
				new KeyValuePair<short, string>( 266, "Gabon" ) ,
				new KeyValuePair<short, string>( 270, "Gambia" ) ,
				new KeyValuePair<short, string>( 274, "Gaza Strip (Palestine)" ) ,
				new KeyValuePair<short, string>( 268, "Georgia" ) ,
				new KeyValuePair<short, string>( 276, "Germany" ) ,
				new KeyValuePair<short, string>( 288, "Ghana" ) ,
				new KeyValuePair<short, string>( 292, "Gibraltar" ) ,
				new KeyValuePair<short, string>( 300, "Greece" ) ,
				new KeyValuePair<short, string>( 304, "Greenland" ) ,
				new KeyValuePair<short, string>( 308, "Grenada" ) ,
				new KeyValuePair<short, string>( 312, "Guadeloupe" ) ,
				new KeyValuePair<short, string>( 316, "Guam" ) ,
				new KeyValuePair<short, string>( 320, "Guatemala" ) ,
				new KeyValuePair<short, string>( 831, "Guernsey" ) ,
				new KeyValuePair<short, string>( 324, "Guinea" ) ,
				new KeyValuePair<short, string>( 624, "Guinea-Bissau" ) ,
				new KeyValuePair<short, string>( 328, "Guyana" ) ,
				new KeyValuePair<short, string>( 332, "Haiti" ) ,
				new KeyValuePair<short, string>( 334, "Heard Island and McDonald Islands" ) ,
				new KeyValuePair<short, string>( 336, "Holy See (Vatican City State)" ) ,
				new KeyValuePair<short, string>( 340, "Honduras" ) ,
				new KeyValuePair<short, string>( 344, "Hong Kong" ) ,
				new KeyValuePair<short, string>( 348, "Hungary" ) ,
				new KeyValuePair<short, string>( 352, "Iceland" ) ,
				new KeyValuePair<short, string>( 356, "India" ) ,
				new KeyValuePair<short, string>( 360, "Indonesia" ) ,
				new KeyValuePair<short, string>( 364, "Iran, Islamic Republic of" ) ,
				new KeyValuePair<short, string>( 368, "Iraq" ) ,
				new KeyValuePair<short, string>( 372, "Ireland" ) ,
				new KeyValuePair<short, string>( 833, "Isle of Man" ) ,
				new KeyValuePair<short, string>( 376, "Israel" ) ,
				new KeyValuePair<short, string>( 380, "Italy" ) ,
				new KeyValuePair<short, string>( 388, "Jamaica" ) ,
				new KeyValuePair<short, string>( 392, "Japan" ) ,
				new KeyValuePair<short, string>( 832, "Jersey" ) ,
				new KeyValuePair<short, string>( 400, "Jordan" ) ,
				new KeyValuePair<short, string>( 398, "Kazakhstan" ) ,
				new KeyValuePair<short, string>( 404, "Kenya" ) ,
				new KeyValuePair<short, string>( 296, "Kiribati" ) ,
				new KeyValuePair<short, string>( 408, "Korea, Democratic People's Republic of" ) ,
				new KeyValuePair<short, string>( 410, "Korea, Republic of" ) ,
				new KeyValuePair<short, string>( 414, "Kuwait" ) ,
				new KeyValuePair<short, string>( 417, "Kyrgyzstan" ) ,
				new KeyValuePair<short, string>( 418, "Lao People's Democratic Republic" ) ,
				new KeyValuePair<short, string>( 428, "Latvia" ) ,
				new KeyValuePair<short, string>( 422, "Lebanon" ) ,
				new KeyValuePair<short, string>( 426, "Lesotho" ) ,
				new KeyValuePair<short, string>( 430, "Liberia" ) ,
				new KeyValuePair<short, string>( 434, "Libya" ) ,
				new KeyValuePair<short, string>( 438, "Liechtenstein" ) ,
				new KeyValuePair<short, string>( 440, "Lithuania" ) ,
				new KeyValuePair<short, string>( 442, "Luxembourg" ) ,
				new KeyValuePair<short, string>( 446, "Macao" ) ,
				new KeyValuePair<short, string>( 807, "Macedonia, the former Yugoslav Republic of" ) ,
				new KeyValuePair<short, string>( 450, "Madagascar" ) ,
				new KeyValuePair<short, string>( 454, "Malawi" ) ,
				new KeyValuePair<short, string>( 458, "Malaysia" ) ,
				new KeyValuePair<short, string>( 462, "Maldives" ) ,
				new KeyValuePair<short, string>( 466, "Mali" ) ,
				new KeyValuePair<short, string>( 470, "Malta" ) ,
				new KeyValuePair<short, string>( 584, "Marshall Islands" ) ,
				new KeyValuePair<short, string>( 474, "Martinique" ) ,
				new KeyValuePair<short, string>( 478, "Mauritania" ) ,
				new KeyValuePair<short, string>( 480, "Mauritius" ) ,
				new KeyValuePair<short, string>( 175, "Mayotte" ) ,
				new KeyValuePair<short, string>( 484, "Mexico" ) ,
				new KeyValuePair<short, string>( 583, "Micronesia, Federated States of" ) ,
				new KeyValuePair<short, string>( 498, "Moldova, Republic of" ) ,
				new KeyValuePair<short, string>( 492, "Monaco" ) ,
				new KeyValuePair<short, string>( 496, "Mongolia" ) ,
				new KeyValuePair<short, string>( 499, "Montenegro" ) ,
				new KeyValuePair<short, string>( 500, "Montserrat" ) ,
				new KeyValuePair<short, string>( 504, "Morocco" ) ,
				new KeyValuePair<short, string>( 508, "Mozambique" ) ,
				new KeyValuePair<short, string>( 104, "Myanmar" ) ,
				new KeyValuePair<short, string>( 516, "Namibia" ) ,
				new KeyValuePair<short, string>( 520, "Nauru" ) ,
				new KeyValuePair<short, string>( 524, "Nepal" ) ,
				new KeyValuePair<short, string>( 528, "Netherlands" ) ,
				new KeyValuePair<short, string>( 540, "New Caledonia" ) ,
				new KeyValuePair<short, string>( 554, "New Zealand" ) ,
				new KeyValuePair<short, string>( 558, "Nicaragua" ) ,
				new KeyValuePair<short, string>( 562, "Niger" ) ,
				new KeyValuePair<short, string>( 566, "Nigeria" ) ,
				new KeyValuePair<short, string>( 570, "Niue" ) ,
				new KeyValuePair<short, string>( 574, "Norfolk Island" ) ,
				new KeyValuePair<short, string>( 580, "Northern Mariana Islands" ) ,
				new KeyValuePair<short, string>( 578, "Norway" ) ,
				new KeyValuePair<short, string>( 512, "Oman" ) ,
				new KeyValuePair<short, string>( 586, "Pakistan" ) ,
				new KeyValuePair<short, string>( 585, "Palau" ) ,
				new KeyValuePair<short, string>( 275, "Palestinian Territory, Occupied" ) ,
				new KeyValuePair<short, string>( 591, "Panama" ) ,
				new KeyValuePair<short, string>( 598, "Papua New Guinea" ) ,
				new KeyValuePair<short, string>( 600, "Paraguay" ) ,
				new KeyValuePair<short, string>( 604, "Peru" ) ,
				new KeyValuePair<short, string>( 608, "Philippines" ) ,
				new KeyValuePair<short, string>( 612, "Pitcairn" ) ,
				new KeyValuePair<short, string>( 616, "Poland" ) ,
				new KeyValuePair<short, string>( 620, "Portugal" ) ,
				new KeyValuePair<short, string>( 630, "Puerto Rico" ) ,
				new KeyValuePair<short, string>( 634, "Qatar" ) ,
				new KeyValuePair<short, string>( 638, "Reunion !Réunion" ) ,
				new KeyValuePair<short, string>( 642, "Romania" ) ,
				new KeyValuePair<short, string>( 643, "Russian Federation" ) ,
				new KeyValuePair<short, string>( 646, "Rwanda" ) ,
				new KeyValuePair<short, string>( 652, "Saint Barthélemy" ) ,
				new KeyValuePair<short, string>( 654, "Saint Helena, Ascension and Tristan da Cunha" ) ,
				new KeyValuePair<short, string>( 659, "Saint Kitts and Nevis" ) ,
				new KeyValuePair<short, string>( 662, "Saint Lucia" ) ,
				new KeyValuePair<short, string>( 663, "Saint Martin (French part)" ) ,
				new KeyValuePair<short, string>( 666, "Saint Pierre and Miquelon" ) ,
				new KeyValuePair<short, string>( 670, "Saint Vincent and the Grenadines" ) ,
				new KeyValuePair<short, string>( 882, "Samoa" ) ,
				new KeyValuePair<short, string>( 674, "San Marino" ) ,
				new KeyValuePair<short, string>( 678, "Sao Tome and Principe" ) ,
				new KeyValuePair<short, string>( 682, "Saudi Arabia" ) ,
				new KeyValuePair<short, string>( 686, "Senegal" ) ,
				new KeyValuePair<short, string>( 688, "Serbia" ) ,
				new KeyValuePair<short, string>( 690, "Seychelles" ) ,
				new KeyValuePair<short, string>( 694, "Sierra Leone" ) ,
				new KeyValuePair<short, string>( 702, "Singapore" ) ,
				new KeyValuePair<short, string>( 534, "Sint Maarten (Dutch part)" ) ,
				new KeyValuePair<short, string>( 703, "Slovakia" ) ,
				new KeyValuePair<short, string>( 705, "Slovenia" ) ,
				new KeyValuePair<short, string>( 90, "Solomon Islands" ) ,
				new KeyValuePair<short, string>( 706, "Somalia" ) ,
				new KeyValuePair<short, string>( 710, "South Africa" ) ,
				new KeyValuePair<short, string>( 239, "South Georgia and the South Sandwich Islands" ) ,
				new KeyValuePair<short, string>( 728, "South Sudan" ) ,
				new KeyValuePair<short, string>( 724, "Spain" ) ,
				new KeyValuePair<short, string>( 144, "Sri Lanka" ) ,
				new KeyValuePair<short, string>( 729, "Sudan" ) ,
				new KeyValuePair<short, string>( 740, "Suriname" ) ,
				new KeyValuePair<short, string>( 744, "Svalbard and Jan Mayen" ) ,
				new KeyValuePair<short, string>( 748, "Swaziland" ) ,
				new KeyValuePair<short, string>( 752, "Sweden" ) ,
				new KeyValuePair<short, string>( 756, "Switzerland" ) ,
				new KeyValuePair<short, string>( 760, "Syrian Arab Republic" ) ,
				new KeyValuePair<short, string>( 158, "Taiwan, Province of China" ) ,
				new KeyValuePair<short, string>( 762, "Tajikistan" ) ,
				new KeyValuePair<short, string>( 834, "Tanzania, United Republic of" ) ,
				new KeyValuePair<short, string>( 764, "Thailand" ) ,
				new KeyValuePair<short, string>( 626, "Timor-Leste" ) ,
				new KeyValuePair<short, string>( 768, "Togo" ) ,
				new KeyValuePair<short, string>( 772, "Tokelau" ) ,
				new KeyValuePair<short, string>( 776, "Tonga" ) ,
				new KeyValuePair<short, string>( 780, "Trinidad and Tobago" ) ,
				new KeyValuePair<short, string>( 788, "Tunisia" ) ,
				new KeyValuePair<short, string>( 792, "Turkey" ) ,
				new KeyValuePair<short, string>( 795, "Turkmenistan" ) ,
				new KeyValuePair<short, string>( 796, "Turks and Caicos Islands" ) ,
				new KeyValuePair<short, string>( 798, "Tuvalu" ) ,
				new KeyValuePair<short, string>( 800, "Uganda" ) ,
				new KeyValuePair<short, string>( 804, "Ukraine" ) ,
				new KeyValuePair<short, string>( 784, "United Arab Emirates" ) ,
				new KeyValuePair<short, string>( 826, "United Kingdom" ) ,
				new KeyValuePair<short, string>( 840, "United States" ) ,
				new KeyValuePair<short, string>( 581, "United States Minor Outlying Islands" ) ,
				new KeyValuePair<short, string>( 858, "Uruguay" ) ,
				new KeyValuePair<short, string>( 860, "Uzbekistan" ) ,
				new KeyValuePair<short, string>( 548, "Vanuatu" ) ,
				new KeyValuePair<short, string>( 862, "Venezuela, Bolivarian Republic of" ) ,
				new KeyValuePair<short, string>( 704, "Viet Nam" ) ,
				new KeyValuePair<short, string>( 92, "Virgin Islands, British" ) ,
				new KeyValuePair<short, string>( 850, "Virgin Islands, U.S." ) ,
				new KeyValuePair<short, string>( 876, "Wallis and Futuna" ) ,
				new KeyValuePair<short, string>( 732, "Western Sahara" ) ,
				new KeyValuePair<short, string>( 887, "Yemen" ) ,
				new KeyValuePair<short, string>( 894, "Zambia" ) ,
				new KeyValuePair<short, string>( 716, "Zimbabwe" )
			};
		}

		/// <summary>
		/// Has exactly two entries, matching the capacity of 2. The evaluation entry carries a
		/// fixed identifier. The purchased entry carries Guid.Empty, and the validation, the
		/// finally block and the selection handler all compare against Guid.Empty to decide whether
		/// a product key is required.
		/// </summary>
		private List<KeyValuePair<Guid, string>> GetLicenses()
		{
			return new List<KeyValuePair<Guid, string>>(2)
			{
				new KeyValuePair<Guid, string>(new Guid("B477C77A-37CC-45C7-8C87-BFCFAC49D50A"), "30-Days Evaluation License"), 
				new KeyValuePair<Guid, string>(Guid.Empty, "Purchased License")
			};
		}

		#endregion

		
		#region Event Handlers

		/// <summary>
		/// Draws the separator at Height - 85, where Height is the outer height of the form, across
		/// the full Width. For example, with Height 500 the gray line is at y 415 and the white
		/// line at y 416, which together give an etched look above Cancel and Activate.
		/// </summary>
		private void formActivation_Paint(object sender, PaintEventArgs e)
		{
			//
			// Sets the height of the bottom dialog panel.
			//
			int h = Height - 85;
			//
			// Line spans the whole form width.
			//
			int w = Width;

			// One pen draws both lines: it is recoloured between the two calls and disposed at the
			// end to release its drawing resources.
			var bk = new Pen(Color.Gray);

			e.Graphics.DrawLine(bk, 0, h, w, h);
			bk.Color = Color.White;
			// The white line sits one pixel below the gray one. Moving either offset breaks the
			// two-tone effect.
			e.Graphics.DrawLine(bk, 0, h + 1, w, h + 1);
			bk.Dispose();
		}

		/// <summary>
		/// Opens website to purchase product license. 
		/// </summary>
		/// <param name="sender">The event source.</param>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		private void buttonPurchase_Click(object sender, EventArgs e)
		{
			// Shows the wait cursor while the shell starts the handler for the link. The finally
			// block sets Cursor to null, so the form falls back to its default cursor even if the
			// launch throws.
			Cursor = Cursors.WaitCursor;
			try
			{
				// Process.Start with a web address hands it to the shell's default handler. Any
				// failure, for example no registered handler, is caught below.
				Process.Start("https://www.vendor.example/products/thinkhighlight/?ref=app");
			}
			catch (Exception exception)
			{
				// The error is shown with the button's own text as the caption, so the user can
				// tell which action failed.
				MessageBox.Show(exception.Message, buttonPurchase.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				// Restore mouse pointer.
				Cursor = null;
			}
		}

		/// <summary>
		/// Attempts to activate the product.
		/// </summary>
		/// <param name="sender">The event source.</param>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		private void buttonActivate_Click(object sender, EventArgs e)
		{
			// Names, organization, email and key are trimmed before checks and before sending. The
			// other optional fields are sent as typed.
			string firstName = textBoxFirstName.Text.Trim();
			string lastName = textBoxLastName.Text.Trim();
			string organization = textBoxOrganization.Text.Trim();
			string email = textBoxEmail.Text.Trim();
			string key = textBoxProductKey.Text.Trim();
			// The cast is sound because the list is bound to Guid keys and the DropDownList style
			// stops the user from typing a value that is not in the list.
			Guid licenseId = (Guid) comboBoxLicense.SelectedValue;

			// Every failed check adds a message instead of returning at once, so the user sees all
			// problems together in one box, one per line.
			List<string> issues = new List<string>();

			//
			// Check all possible issues.
			//
			if (firstName.Length == 0 || lastName.Length == 0)
				issues.Add("Please enter your full name");
			// Whether the address passes depends only on Utilities.IsValidEmailAddress.
			if (!Utilities.IsValidEmailAddress(email))
				issues.Add("Please enter your valid email address");
			// Organization names shorter than two characters are rejected. For example, "A" fails
			// and "AB" passes.
			if (organization.Length < 2)
				issues.Add("Please enter your company/organization name"); 
			// The key is checked only for the purchased entry and must be exactly 32 hex digits.
			// For example, 31 characters fail, and so does any 'g'. The text box's MaxLength of 32
			// matches this length.
			if (licenseId == Guid.Empty && !Regex.IsMatch(key, "^[a-fA-F0-9]{32}$", RegexOptions.Compiled))
				issues.Add("Please enter your valid product key");

			// Nothing is sent while any issue remains. The form stays open with the user's input
			// intact.
			if (issues.Count > 0)
			{
				//
				// Inform and exit.
				//
				MessageBox.Show(string.Join("\n", issues.ToArray()), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// Field names here are what the server receives. Changing one changes the request
			// format.
			NameValueCollection nvCollection = new NameValueCollection();
			nvCollection.Add("productID", Core.PRODUCT_ID.ToString("N"));
			// The choice depends on whether key text is present, not on the license type. For the
			// evaluation entry the key box has been cleared, so editionID is sent with the
			// evaluation identifier. For the purchased entry, validation has already forced a
			// 32-digit key, so productKey is sent instead.
			if (key.Length > 0)
				nvCollection.Add("productKey", key);
			else
				nvCollection.Add("editionID", licenseId.ToString("N"));
			nvCollection.Add("key", _guid.ToString("N"));
			nvCollection.Add("firstName", firstName);
			nvCollection.Add("lastName", lastName);
			// Optional fields are sent untrimmed and may be empty strings.
			nvCollection.Add("positionTitle", textBoxPositionTitle.Text);
			nvCollection.Add("organization", organization);
			nvCollection.Add("email", email);
			nvCollection.Add("phone", textBoxPhone.Text);
			nvCollection.Add("address", textBoxAddress.Text);
			nvCollection.Add("locality", textBoxLocality.Text);
			nvCollection.Add("region", textBoxRegion.Text);
			nvCollection.Add("zipCode", textBoxZipCode.Text);
			// SelectedValue is a boxed short from the country list. With no country chosen it is
			// null, and an empty string is sent.
			nvCollection.Add("country", comboBoxCountry.SelectedValue != null ? ((short)comboBoxCountry.SelectedValue).ToString() : string.Empty);

			string response;

			// Disable controls.
			textBoxFirstName.Enabled = textBoxLastName.Enabled = textBoxPositionTitle.Enabled = textBoxOrganization.Enabled = textBoxEmail.Enabled =
				textBoxPhone.Enabled = textBoxAddress.Enabled = textBoxLocality.Enabled = textBoxRegion.Enabled = textBoxZipCode.Enabled =
					comboBoxCountry.Enabled = comboBoxLicense.Enabled = textBoxProductKey.Enabled = buttonActivate.Enabled = false;
			// Inputs are disabled before the upload. The upload runs synchronously on the UI
			// thread, so the form does not respond until UploadString returns or throws.
			try
			{
				using (var wc = new System.Net.WebClient())
				{
					// The content type tells the server to parse the body as form fields.
					// UploadString sends the string built by Utilities.ToNameValueString as the
					// request body.
					wc.Headers.Add(System.Net.HttpRequestHeader.ContentType, "application/x-www-form-urlencoded");
					wc.Headers.Add(System.Net.HttpRequestHeader.UserAgent, Core.USER_AGENT);
					// The reply body comes back as a string, which is parsed below into name and
					// value pairs.
					response = wc.UploadString(Core.URL_ACTIVATION, Utilities.ToNameValueString(nvCollection));
				}
			}
			catch (Exception exception)
			{
				MessageBox.Show(exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				// The finally block runs before this return, so the controls are enabled again
				// even after a network error. The finally block first enables every input, then
				// sets the key box again from the license type, so an evaluation choice does not
				// leave the key box open.
				return;
			}
			finally
			{
				// Re-enable controls.
				textBoxFirstName.Enabled = textBoxLastName.Enabled = textBoxPositionTitle.Enabled = textBoxOrganization.Enabled = textBoxEmail.Enabled =
					textBoxPhone.Enabled = textBoxAddress.Enabled = textBoxLocality.Enabled = textBoxRegion.Enabled = textBoxZipCode.Enabled =
						comboBoxCountry.Enabled = comboBoxLicense.Enabled = textBoxProductKey.Enabled = buttonActivate.Enabled = true;
				// The product key is only editable for purchased licenses.
				textBoxProductKey.Enabled = licenseId == Guid.Empty;
			}

			// Convert response, response format must be a .NETFramework standard <see cref="NameValueCollection"/>
			nvCollection = Utilities.ToNameValueCollection(response);
			// Check for and report error message.
			string errorMessage = nvCollection["errorMessage"];
			// NameValueCollection returns null for a missing name, so a reply without
			// "errorMessage" counts as success. When the server reports an error, the form stays
			// open for correction.
			if (errorMessage != null)
			{
				MessageBox.Show(errorMessage, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			// Replace license
			using (SqlCommand cmd = _cn.CreateCommand())
			{
				// Parameters keep the property name and the binary license out of the SQL text.
				var p = cmd.Parameters;
				//Add the header key.
				p.Add("@name", SqlDbType.NVarChar).Value = "IT_ThinkHighlight";
				// Add the value.
				p.Add("@value", SqlDbType.VarBinary).Value = Convert.FromBase64String(nvCollection["license"]);
				// With every level argument null, fn_listextendedproperty and the add and update
				// procedures act on properties of the current database, which USE [master] sets to
				// master. An existing property is updated and a missing one is added, so
				// activating again replaces the stored license. The USE also changes the database
				// context of this connection after the batch completes.
				cmd.CommandText = @"BEGIN TRANSACTION
USE [master]
IF EXISTS(SELECT value FROM fn_listextendedproperty(@name, NULL, NULL, NULL, NULL, NULL, NULL))
EXEC sys.sp_updateextendedproperty @name = @name, @value = @value
ELSE
EXEC sys.sp_addextendedproperty @name = @name, @value = @value
COMMIT";
				// Runs on _cn as it is. The success message below appears only if this call
				// returns.
				cmd.ExecuteNonQuery();
			}
			//
			// Display license information
			//
			MessageBox.Show(
				 "You have successfully activated your license for ThinkHighlight for SQL Server, you might need to restart the SQL Server instance.",
				 Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
			//
			// Close form.
			//
			DialogResult = DialogResult.OK;
			// DialogResult is set to OK before Close, so the code that called ShowDialog sees OK.
			// Cancel produces Cancel through the designer's CancelButton and the button's own
			// DialogResult.
			Close();

		}

		private void comboBoxLicense_SelectedIndexChanged(object sender, EventArgs e)
		{
			// SelectedValue is a boxed Guid, so Equals compares its value with Guid.Empty. A match
			// means the purchased entry, which requires a key.
			bool requireKey = ((ComboBox) sender).SelectedValue.Equals(Guid.Empty);
			// Only the purchased entry enables the key box, and that box keeps any text already
			// typed.
			textBoxProductKey.Enabled = requireKey;
			// Switching to evaluation clears the key. An empty key makes the activate handler send
			// editionID rather than productKey.
			if(!requireKey)
				textBoxProductKey.Text = string.Empty;
		}

		#endregion
	}
}
