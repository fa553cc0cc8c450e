namespace MideDex.UniConfig.Properties {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static System.Resources.ResourceManager resourceMan;
        
        private static System.Globalization.CultureInfo resourceCulture;
        
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification="Property is needed to support runtime resource access")]
        internal Resources() {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("MideDex.UniConfig.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static byte[] _7000M_0_sh {
            get {
                object obj = ResourceManager.GetObject("7000M_0.sh", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] _7000M_1_sh {
            get {
                object obj = ResourceManager.GetObject("7000M_1.sh", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] _7000M_2_sh {
            get {
                object obj = ResourceManager.GetObject("7000M_2.sh", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static System.Drawing.Bitmap alarm_zone_png {
            get {
                object obj = ResourceManager.GetObject("alarm-zone.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string blank7000_1MC_xml {
            get {
                return ResourceManager.GetString("blank7000-1MC.xml", resourceCulture);
            }
        }
        
        internal static string blank7000M_xml {
            get {
                return ResourceManager.GetString("blank7000M.xml", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap bui_leds_png {
            get {
                object obj = ResourceManager.GetObject("bui-leds.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string client_html {
            get {
                return ResourceManager.GetString("client.html", resourceCulture);
            }
        }
        
        internal static string clientScript_js {
            get {
                return ResourceManager.GetString("clientScript.js", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap combined_detector_png {
            get {
                object obj = ResourceManager.GetObject("combined-detector.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap combined_detector_sounder_png {
            get {
                object obj = ResourceManager.GetObject("combined-detector-sounder.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap conventional_adapter_png {
            get {
                object obj = ResourceManager.GetObject("conventional-adapter.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap day_night_png {
            get {
                object obj = ResourceManager.GetObject("day-night.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap detection_zone_png {
            get {
                object obj = ResourceManager.GetObject("detection-zone.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string dialogs_css {
            get {
                return ResourceManager.GetString("dialogs.css", resourceCulture);
            }
        }
        
        internal static string dialogs_js {
            get {
                return ResourceManager.GetString("dialogs.js", resourceCulture);
            }
        }
        
        internal static System.Drawing.Icon favicon {
            get {
                object obj = ResourceManager.GetObject("favicon", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static string fonts_css {
            get {
                return ResourceManager.GetString("fonts.css", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap gas_detector_png {
            get {
                object obj = ResourceManager.GetObject("gas-detector.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap heat_detector_png {
            get {
                object obj = ResourceManager.GetObject("heat-detector.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap heat_detector_sounder_png {
            get {
                object obj = ResourceManager.GetObject("heat-detector-sounder.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap icon_back_png {
            get {
                object obj = ResourceManager.GetObject("icon-back.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap icon_center_fit_png {
            get {
                object obj = ResourceManager.GetObject("icon-center-fit.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap icon_center_png {
            get {
                object obj = ResourceManager.GetObject("icon-center.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap icon_collapsed_png {
            get {
                object obj = ResourceManager.GetObject("icon-collapsed.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap icon_distro_png {
            get {
                object obj = ResourceManager.GetObject("icon-distro.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap icon_expanded_png {
            get {
                object obj = ResourceManager.GetObject("icon-expanded.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap icon_generate_png {
            get {
                object obj = ResourceManager.GetObject("icon-generate.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap icon_save_as_png {
            get {
                object obj = ResourceManager.GetObject("icon-save-as.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap icon_save_png {
            get {
                object obj = ResourceManager.GetObject("icon-save.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap icon_settings_png {
            get {
                object obj = ResourceManager.GetObject("icon-settings.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap icon_toggle_png {
            get {
                object obj = ResourceManager.GetObject("icon-toggle.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap icon_validate_png {
            get {
                object obj = ResourceManager.GetObject("icon-validate.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap input_output_png {
            get {
                object obj = ResourceManager.GetObject("input-output.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string log_html {
            get {
                return ResourceManager.GetString("log.html", resourceCulture);
            }
        }
        
        internal static string logScripts_js {
            get {
                return ResourceManager.GetString("logScripts.js", resourceCulture);
            }
        }
        
        internal static string macros_css {
            get {
                return ResourceManager.GetString("macros.css", resourceCulture);
            }
        }
        
        internal static string macros_js {
            get {
                return ResourceManager.GetString("macros.js", resourceCulture);
            }
        }
        
        internal static byte[] macroText_json {
            get {
                object obj = ResourceManager.GetObject("macroText.json", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static System.Drawing.Bitmap manual_call_point_png {
            get {
                object obj = ResourceManager.GetObject("manual-call-point.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static byte[] meccanica_oblique_webfont_woff {
            get {
                object obj = ResourceManager.GetObject("meccanica-oblique-webfont.woff", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] meccanica_oblique_webfont_woff2 {
            get {
                object obj = ResourceManager.GetObject("meccanica-oblique-webfont.woff2", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] meccanica_regular_webfont_woff {
            get {
                object obj = ResourceManager.GetObject("meccanica-regular-webfont.woff", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] meccanica_regular_webfont_woff2 {
            get {
                object obj = ResourceManager.GetObject("meccanica-regular-webfont.woff2", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static System.Drawing.Bitmap module_loop_png {
            get {
                object obj = ResourceManager.GetObject("module-loop.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap monitored_input_png {
            get {
                object obj = ResourceManager.GetObject("monitored-input.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap monitored_output_png {
            get {
                object obj = ResourceManager.GetObject("monitored-output.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string navpane_js {
            get {
                return ResourceManager.GetString("navpane.js", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap night_defaults_png {
            get {
                object obj = ResourceManager.GetObject("night-defaults.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string nls_ui_json {
            get {
                return ResourceManager.GetString("nls_ui.json", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap panel_bui_png {
            get {
                object obj = ResourceManager.GetObject("panel-bui.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap panel_module_png {
            get {
                object obj = ResourceManager.GetObject("panel-module.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap panel_rbui_png {
            get {
                object obj = ResourceManager.GetObject("panel-rbui.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap protection_zone_png {
            get {
                object obj = ResourceManager.GetObject("protection-zone.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string references_xslt {
            get {
                return ResourceManager.GetString("references.xslt", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap relay_output_png {
            get {
                object obj = ResourceManager.GetObject("relay-output.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string selection_js {
            get {
                return ResourceManager.GetString("selection.js", resourceCulture);
            }
        }
        
        internal static string settings_html {
            get {
                return ResourceManager.GetString("settings.html", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap smoke_detector_png {
            get {
                object obj = ResourceManager.GetObject("smoke-detector.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap smoke_detector_sounder_png {
            get {
                object obj = ResourceManager.GetObject("smoke-detector-sounder.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap sounder_device_png {
            get {
                object obj = ResourceManager.GetObject("sounder-device.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string start_html {
            get {
                return ResourceManager.GetString("start.html", resourceCulture);
            }
        }
        
        internal static string startScript_js {
            get {
                return ResourceManager.GetString("startScript.js", resourceCulture);
            }
        }
        
        internal static string startStyles_css {
            get {
                return ResourceManager.GetString("startStyles.css", resourceCulture);
            }
        }
        
        internal static string styles_css {
            get {
                return ResourceManager.GetString("styles.css", resourceCulture);
            }
        }
        
        internal static string svgProxy_js {
            get {
                return ResourceManager.GetString("svgProxy.js", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap system_config_png {
            get {
                object obj = ResourceManager.GetObject("system-config.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap system_panel_png {
            get {
                object obj = ResourceManager.GetObject("system-panel.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string system7000_1MC_en_10_xsd {
            get {
                return ResourceManager.GetString("system7000-1MC-en_10.xsd", resourceCulture);
            }
        }
        
        internal static string system7000_1MC_nls {
            get {
                return ResourceManager.GetString("system7000-1MC.nls", resourceCulture);
            }
        }
        
        internal static string system7000M_en_10_xsd {
            get {
                return ResourceManager.GetString("system7000M-en_10.xsd", resourceCulture);
            }
        }
        
        internal static string system7000M_en_11_xsd {
            get {
                return ResourceManager.GetString("system7000M-en_11.xsd", resourceCulture);
            }
        }
        
        internal static string system7000M_nls {
            get {
                return ResourceManager.GetString("system7000M.nls", resourceCulture);
            }
        }
        
        internal static string timepicker_css {
            get {
                return ResourceManager.GetString("timepicker.css", resourceCulture);
            }
        }
        
        internal static string timepicker_js {
            get {
                return ResourceManager.GetString("timepicker.js", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap user_output_png {
            get {
                object obj = ResourceManager.GetObject("user-output.png", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string utils_js {
            get {
                return ResourceManager.GetString("utils.js", resourceCulture);
            }
        }
        
        internal static string valpane_js {
            get {
                return ResourceManager.GetString("valpane.js", resourceCulture);
            }
        }
        
        internal static string xsd2json_xslt {
            get {
                return ResourceManager.GetString("xsd2json.xslt", resourceCulture);
            }
        }
    }
}
