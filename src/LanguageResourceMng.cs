/*
 * Holds the UI text for English and Chinese in a single shared instance, keyed first by language
 * id and then by resource key. The private constructor fills both tables once, on the first
 * getInstance call. Callers read text through getString, either naming a language or using
 * CurrentLanguage. Changing CurrentLanguage changes which table the one-argument getString reads,
 * so forms that fetch text after the change show the new language.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace UC4Tool
{
    class LanguageResourceMng
    {
        /// <summary>
        /// Language ids equal the indexes of the language combo box items, so a selected index can
        /// be stored as CurrentLanguage directly.
        /// </summary>
        public const int ENGLISH = 0;
        public const int CHINESE = 1;
        public const int DEFAULT_LANGUAGE = 0;
        /// <summary>
        /// 存放多语言资源key和对应的语言内容value对应的字典
        /// 第一级：多语言类型 languageId
        /// 第二级：key--多语言资源ID value--语言内容
        /// </summary>
           Dictionary<int, Dictionary<String, String>> languageResourceMap;
       /// <summary>
       /// 得到语言资源
       /// </summary>
       /// <param name="languageId">多语言类型id</param>
       /// <param name="key">语言资源ID</param>
        public String getString(int languageId, String key)
        {
            String res = "";
            // An unknown language id, such as 7, falls back to table 0, so getString(7, "set")
            // gives "Set".
            if (!languageResourceMap.ContainsKey(languageId))
            {
                languageId = 0;
            }
            Dictionary<String, String> languageMap = languageResourceMap[languageId];
            // A key missing from the chosen table leaves res as the empty string instead of
            // throwing.
            if (languageMap.ContainsKey(key))
            {
                res = languageMap[key];
            }
            return res;
        }
        public String getString(String key)
        {
            // Uses whatever CurrentLanguage holds; nothing checks it here, so an unknown value
            // falls back to English through the overload above.
            return getString(CurrentLanguage,key);
        }
        int currentLanguage;
        public int CurrentLanguage
        {
            get { return currentLanguage; }
            set { currentLanguage = value; }
        }
        private  static LanguageResourceMng languageResourceMng = null;
        /// <summary>
        /// Creates the instance on the first call and returns that same object afterwards, so every
        /// caller shares one CurrentLanguage.
        /// </summary>
        public static LanguageResourceMng getInstance()
        {
            if (languageResourceMng == null)
            {
                languageResourceMng = new LanguageResourceMng();
            }
            return languageResourceMng;
        }
        private LanguageResourceMng()
        {
                // The language starts as English; the selection form then replaces it with the
                // choice read from the config.
                CurrentLanguage = DEFAULT_LANGUAGE;
                languageResourceMap = new Dictionary<int, Dictionary<string, string>>();
                // Both tables must exist before any getString call, because getString indexes
                // table 0 whenever it falls back.
                initEnglish();
                initChinese();
        }

        private void initEnglish()
        {
            Dictionary<string, string> newMap = new Dictionary<string, string>();
            // The table is registered before it is filled; it is the same object, so the keys
            // added below still appear in lookups. Adding the same language id twice would throw.
            languageResourceMap.Add(ENGLISH, newMap);
            newMap.Add("waitingDevice", "Waiting for device connected");
            newMap.Add("connectDevice", "Connect device");
            newMap.Add("uc4Tool", "UC4Tool");
            newMap.Add("updateFirmware", "Firmware Update?");
            newMap.Add("deviceInfo", "Device Info: ");
            newMap.Add("pn", "PN: ");
            newMap.Add("batteryType", "Battery Type");
            newMap.Add("fullVoltage", "Full Voltage");
            newMap.Add("chargingCurrent", "Charging Current");
            newMap.Add("set", "Set");
            newMap.Add("communicationFailed", "Communication Failed");
            newMap.Add("doOK", "Set OK");
            newMap.Add("updating", "Updating: ");
            newMap.Add("note", "Note");
            newMap.Add("toUpdateNote", "Continue to update?");
            newMap.Add("update", "Update");
        }
        private void initChinese()
        {
            Dictionary<string, string> newMap = new Dictionary<string, string>();
            // Every key in the English table has a Chinese entry with the same name, so switching
            // language never changes which keys resolve.
            languageResourceMap.Add(CHINESE, newMap);
            newMap.Add("waitingDevice", "等待连接设备");
            newMap.Add("connectDevice", "连接设备");
            newMap.Add("uc4Tool", "UC4工具");
            newMap.Add("updateFirmware", "升级固件?");
            newMap.Add("deviceInfo", "硬件信息：");
            newMap.Add("pn", "PN码：");
            newMap.Add("batteryType", "电池类型");
            newMap.Add("fullVoltage", "满充电压");
            newMap.Add("chargingCurrent", "充电电流");
            newMap.Add("set", "设置");
            newMap.Add("communicationFailed","通讯失败");
            newMap.Add("doOK", "操作成功");
            newMap.Add("updating", "正在升级：");
            newMap.Add("note", "提示");
            newMap.Add("toUpdateNote", "是否确定升级？");
            newMap.Add("update", "升级");
        }

    }
}
