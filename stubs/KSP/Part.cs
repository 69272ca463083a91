// Stand-in for the game's parts and part modules: modules built from MODULE nodes, their
// [KSPField] values loaded from config and reachable by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant;
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiName;
}

public class AvailablePart
{
    public string name;
}

public class Part : MonoBehaviour
{
    public AvailablePart partInfo = new AvailablePart();
    public PartModuleList Modules = new PartModuleList();

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule m in Modules)
            if (m is T found) return found;
        return null;
    }

    /// <summary>Adds the module named by the node's name value, from the loaded assemblies, and loads its fields.</summary>
    public PartModule AddModule(ConfigNode node)
    {
        string moduleName = node.GetValue("name");
        Type type = typeof(Part).Assembly.GetType(moduleName);
        foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
            foreach (Type t in a.assembly.GetTypes())
                if (type == null && t.Name == moduleName && typeof(PartModule).IsAssignableFrom(t)) type = t;
        if (type == null) throw new ArgumentException("module inconnu : " + moduleName);
        var module = (PartModule)gameObject.AddComponent(type);
        module.part = this;
        Modules.Add(module);
        module.Load(node);
        return module;
    }
}

public class PartModuleList : List<PartModule>
{
    public PartModule this[string moduleName] => Find(m => m.moduleName == moduleName);
    public bool Contains(string moduleName) => this[moduleName] != null;
}

public class PartModule : MonoBehaviour
{
    public Part part;
    BaseFieldList fields;
    public string moduleName => GetType().Name;

    public BaseFieldList Fields
    {
        get
        {
            if (fields != null) return fields;
            fields = new BaseFieldList();
            foreach (FieldInfo f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (f.GetCustomAttribute<KSPField>() is KSPField a)
                    fields.Add(new BaseField(f, a));
            return fields;
        }
    }

    /// <summary>Sets each [KSPField] that the MODULE node has a value for.</summary>
    public void Load(ConfigNode node)
    {
        // Only the [KSPField] values are set here. KSP's PartModule.Load also calls the module's
        // OnLoad, but this stub never does, so a module's own OnLoad code does not run when it is
        // built from a MODULE node.
        foreach (BaseField field in Fields)
        {
            string text = node.GetValue(field.name);
            if (text != null) field.SetValue(text, this);
        }
    }
}

public class BaseFieldList : List<BaseField>
{
    public BaseField this[string fieldName] => Find(f => f.name == fieldName);
}

public class BaseField
{
    readonly FieldInfo info;
    public readonly string name;
    public bool guiActiveEditor;

    public BaseField(FieldInfo info, KSPField attribute)
    {
        this.info = info;
        name = info.Name;
        guiActiveEditor = attribute.guiActiveEditor;
    }

    public object GetValue(object host) => info.GetValue(host);

    /// <summary>Sets the field from config text, converted to the field's type.</summary>
    public void SetValue(string text, object host)
    {
        Type t = info.FieldType;
        info.SetValue(host, t.IsEnum ? Enum.Parse(t, text, true) : Convert.ChangeType(text, t, CultureInfo.InvariantCulture));
    }
}

public class ModuleDeployablePart : PartModule
{
    public enum DeployState { RETRACTED, EXTENDED, RETRACTING, EXTENDING, BROKEN }
    [KSPField] public bool useAnimation = true;
    [KSPField] public DeployState deployState = DeployState.RETRACTED;
}

public class ModuleParachute : PartModule
{
    public enum deploymentStates { STOWED, ACTIVE, SEMIDEPLOYED, DEPLOYED, CUT }
    [KSPField] public deploymentStates deploymentState = deploymentStates.STOWED;
}

public class CelestialBody : MonoBehaviour
{
    public string bodyName;
}
