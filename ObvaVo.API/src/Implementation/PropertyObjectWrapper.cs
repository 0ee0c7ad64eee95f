/*
 * Adapts a late-bound COM property object to IPropertyObject by forwarding each member through
 * dynamic dispatch, resolved at run time. Most getters fall back to a default (empty string, 0,
 * 0.0 or false) when no COM object was supplied, and every setter then does nothing, so a wrapper
 * built around null acts as an inert placeholder.
 */
using ObvaVo.API.Interfaces;
using System;
using System.Runtime.CompilerServices;

namespace ObvaVo.API.Implementation;

/// <summary>
/// Wrapper for PropertyObject COM object
/// </summary>
internal class PropertyObjectWrapper : IPropertyObject
{
    /// <summary>
    /// Typed dynamic, so member names are looked up on the COM object at call time; a misspelled or
    /// absent member throws a runtime binder exception instead of failing to compile.
    /// </summary>
    private readonly dynamic _comObject;

    public PropertyObjectWrapper(object comObject)
    {
        _comObject = comObject;
    }

    public string Name
    {
        // The ?? covers both a null wrapped object and a COM member that itself returns null;
        // either way callers see an empty string.
        get => _comObject?.Name ?? string.Empty;
        set
        {
            if (_comObject != null)
            {
                _comObject.Name = value;
            }
        }
    }

    public string Guid => _comObject?.GUID ?? string.Empty;
    
    public string PropertyType
    {
        get => _comObject?.PropertyType ?? string.Empty;
        set
        {
            if (_comObject != null)
            {
                _comObject.PropertyType = value;
            }
        }
    }
    
    public string Formula
    {
        get => _comObject?.Formula ?? string.Empty;
        set
        {
            if (_comObject != null)
            {
                _comObject.Formula = value;
            }
        }
    }
    
    /// <summary>
    /// Yields null both when nothing is wrapped and when the variant itself is null, so callers
    /// must check.
    /// </summary>
    public object? ResultAsVariant => _comObject?.ResultAsVariant;
    
    public string ResultAsString => _comObject?.ResultAsString;
    
    /// <summary>
    /// The dynamic result is converted to double at run time; a value with no such conversion
    /// throws rather than falling back to 0.0.
    /// </summary>
    public double ResultAsFloat => _comObject?.ResultAsFloat ?? 0.0;
    
    public int ResultAsInteger => _comObject?.ResultAsInteger ?? 0;
    
    public string Group
    {
        get => _comObject?.Group ?? string.Empty;
        set
        {
            if (_comObject != null)
            {
                _comObject.Group = value;
            }
        }
    }
    
    public int DecimalPlaces
    {
        get => _comObject?.DecimalPlaces ?? 0;
        set
        {
            if (_comObject != null)
            {
                _comObject.DecimalPlaces = value;
            }
        }
    }
    
    public string Units
    {
        get => _comObject?.Units ?? string.Empty;
        set
        {
            if (_comObject != null)
            {
                _comObject.Units = value;
            }
        }
    }
    
    public bool IsInput
    {
        get => _comObject?.IsInput ?? false;
        set
        {
            if (_comObject != null)
            {
                _comObject.IsInput = value;
            }
        }
    }
    
    /// <summary>
    /// Read-only, unlike the neighbouring flags, which all expose setters.
    /// </summary>
    public bool IsInherited => _comObject?.IsInherited ?? false;
    
    public bool UserHidden
    {
        get => _comObject?.UserHidden ?? false;
        set
        {
            if (_comObject != null)
            {
                _comObject.UserHidden = value;
            }
        }
    }
    
    public bool UserLocked
    {
        get => _comObject?.UserLocked ?? false;
        set
        {
            if (_comObject != null)
            {
                _comObject.UserLocked = value;
            }
        }
    }
    
    public bool SystemHidden
    {
        get => _comObject?.SystemHidden ?? false;
        set
        {
            if (_comObject != null)
            {
                _comObject.SystemHidden = value;
            }
        }
    }
    
    public bool SystemLocked
    {
        get => _comObject?.SystemLocked ?? false;
        set
        {
            // As with every setter here, a write with no wrapped object is discarded without any
            // exception to signal it.
            if (_comObject != null)
            {
                _comObject.SystemLocked = value;
            }
        }
    }
}
