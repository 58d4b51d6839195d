/*
 * Resolves which connection file to read. The abstract base finds the storage folder from a
 * machine-wide registry value, falling back to ConnSerializeFiles under the current directory.
 * RunTimeConnectionSelect lists the *.cis files there and picks one by position or by name,
 * ConfigFileSelect reads the name from the DXBConfig app setting, and MissingSpecifySelect takes
 * the first file. Folder lookup and file listing happen in the constructors, so those errors
 * surface when a selector is created.
 */
using System;
using System.IO;
using System.Text;
using System.Resources;
using System.Globalization;
using System.Configuration;
using Microsoft.Win32;

namespace DxbClient
{
    abstract class StoreFilesPath
    {
        protected ResourceManager _resMgr;
        protected StoreFilesPath()
        {
            _resMgr = new ResourceManager(typeof(CHSDesc));
        }
        protected String GetPathFromRegist()
        {
            // The key is opened read-only under HKEY_LOCAL_MACHINE, with its path and value name
            // taken from resource strings.
            RegistryKey _regKey = Registry.LocalMachine.OpenSubKey(_resMgr.GetString("RegistKeyPath"), false);
            string _inpath = string.Format(CultureInfo.InvariantCulture,
                "{0}\\ConnSerializeFiles", Directory.GetCurrentDirectory());
            String _path = _inpath;
            if (_regKey != null)
            {
                // When the key exists but lacks the value, GetValue returns the default folder, so
                // both paths end at the same existence check.
                _path =
                    _regKey.GetValue(_resMgr.GetString("RegistKeyName"), _inpath).ToString();
                _regKey.Close();
            }
            if (_path == null || !Directory.Exists(_path))
            {
                throw new InvalidOperationException(_resMgr.GetString("Exc_GetPathFromRegist"));
            }
            return _path;
        }
        public abstract String GetConnectionFilePath();

        ~StoreFilesPath()
        {
            _resMgr.ReleaseAllResources();
        }
    }
    class RunTimeConnectionSelect : StoreFilesPath
    {
        #region Private Fields

        private String _cName;
        private Int32 _cIndex;
        private String[] _fPaths;

        #endregion

        #region Private Methods

        private Boolean ValidateInput(out String filePath)
        {
            // Selection by index needs no name and an index inside the file list, e.g. index 2
            // with three files picks the third, while index 3 fails.
            if (this._cName == null && this._cIndex >= 0 && this._cIndex < this._fPaths.Length)
            {
                filePath = this._fPaths[this._cIndex];
                return true;
            }
            if (this._cIndex == -1)
            {
                foreach (String fNames in this._fPaths)
                {
                    FileInfo _fi = new FileInfo(fNames);
                    // The comparison is exact and case-sensitive: name Main matches Main.cis but
                    // not main.cis.
                    if (_fi.Name == string.Format(CultureInfo.InvariantCulture, "{0}{1}", this._cName, _fi.Extension))
                    {
                        filePath = fNames;
                        return true;
                    }
                }
            }
            filePath = null;
            return false;
        }

        #endregion

        #region Instance Constructor
        public RunTimeConnectionSelect(Int32 connIndex)
        {
            this._cIndex = connIndex;
            // Directory.GetFiles gives no guaranteed order, so an index depends on how the file
            // system lists the folder.
            this._fPaths = Directory.GetFiles(this.GetPathFromRegist(), "*.cis");
        }
        public RunTimeConnectionSelect(String connName)
        {
            this._cIndex = -1;
            this._cName = connName;
            this._fPaths = Directory.GetFiles(this.GetPathFromRegist(), "*.cis");
        }
        #endregion

        #region Override Methods
        public override string GetConnectionFilePath()
        {
            String _outPath;
            if (ValidateInput(out _outPath))
            {
                return _outPath;
            }
            throw new InvalidOperationException(_resMgr.GetString("Exc_GetConnectionFilePath"));
        }
        #endregion
    }
    class ConfigFileSelect : StoreFilesPath
    {
        #region Private Fields

        private String _configFileName;
        private StoreFilesPath _rtConnSel;

        #endregion

        #region Instance Constructor
        public ConfigFileSelect()
        {
            // The setting is looked for first in the application's configuration and then in the
            // machine configuration; if neither has it, the first file is used.
            if (this.ValidateConfig())
            {
                _rtConnSel = new RunTimeConnectionSelect(this._configFileName);
            }
            else
            {
                _rtConnSel = new MissingSpecifySelect();
            }
        }
        #endregion

        #region Private Method

        private bool ValidateConfig()
        {
            string cName = "DXBConfig";
            if (ConfigurationManager.AppSettings[cName] != null)
            {
                this._configFileName = ConfigurationManager.AppSettings[cName];
                return true;
            }
            Configuration conf = ConfigurationManager.OpenMachineConfiguration();
            if (conf.HasFile && conf.AppSettings.Settings[cName] != null)
            {
                this._configFileName = conf.AppSettings.Settings[cName].Value;
                return true;
            }
            return false;
        }
        #endregion

        #region Override Method

        public override string GetConnectionFilePath()
        {
            return this._rtConnSel.GetConnectionFilePath();
        }
        #endregion
    }
    class MissingSpecifySelect : StoreFilesPath
    {
        private RunTimeConnectionSelect _rtConnSel;
        public MissingSpecifySelect()
        {
            // Position 0 means the first listed file; with no .cis files ValidateInput fails and
            // GetConnectionFilePath throws.
            _rtConnSel = new RunTimeConnectionSelect(0);//runtime select
        }

        public override string GetConnectionFilePath()
        {
            return this._rtConnSel.GetConnectionFilePath();
        }
    }
}
