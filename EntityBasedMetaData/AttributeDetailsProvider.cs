/*
 * Classifies a property's CLR type into an AttrTypeDetails record: whether it is a collection, its
 * element type and name, whether that element is complex (not scalar) and whether it is
 * unsupported. The checks run in a fixed order: arrays, then unsupported types, then full names
 * containing "System.Collection", then nullable wrappers, and finally any other single value.
 * Nullable types recurse on their underlying type. Scalar tests go through ScalerTypes by simple
 * type name, and unsupported tests go through NotSupportedTypes.
 */
using System;
using System.Linq;

using MetaDataModels;

namespace EntityBasedMetaData
{
    public static class AttributeDetailsProvider
    {       

        public static AttrTypeDetails Get(Type propertyType)
        {
            
            var attrTypeDetails = new AttrTypeDetails();

            // is array
            if (propertyType.IsArray)
            {
                attrTypeDetails.IsCollection = true;
                attrTypeDetails.ElementTypeName = propertyType.GetElementType().Name;
                attrTypeDetails.ElementType = propertyType.GetElementType();
                // Matching is on the simple Name, so int[] gives element name "Int32", which is
                // scalar, and IsComplexObject ends up false.
                attrTypeDetails.IsComplexObject = !ScalerTypes.IsScaler(attrTypeDetails.ElementTypeName);
                attrTypeDetails.NotSupportedType = NotSupportedTypes.IsNotSupported(attrTypeDetails.ElementType);

                return attrTypeDetails;
            }
            // is not supported
            else if (NotSupportedTypes.IsNotSupported(propertyType))
            {
                // The unsupported test comes before the collection test. A Dictionary<K,V>, whose
                // full name also contains System.Collection, therefore lands here and is not
                // treated as a collection.
                attrTypeDetails.ElementTypeName = propertyType.Name;                
                attrTypeDetails.ElementType = propertyType;
                attrTypeDetails.NotSupportedType = true;
                
                return attrTypeDetails;
            }
            // is collection type
            else if (propertyType.FullName.Contains("System.Collection"))
            {
                // For List<Guid>, whose full name contains System.Collections.Generic.List`1, the
                // element is Guid, which is scalar.
                attrTypeDetails.IsCollection = true;
                // Only the first generic argument is used. A non-generic collection holds objects.
                var argument = propertyType.GetGenericArguments().FirstOrDefault() ?? typeof(object);

                attrTypeDetails.ElementTypeName = argument.Name;
                attrTypeDetails.ElementType = argument;
                attrTypeDetails.IsComplexObject = !ScalerTypes.IsScaler(attrTypeDetails.ElementTypeName);
                attrTypeDetails.NotSupportedType = NotSupportedTypes.IsNotSupported(attrTypeDetails.ElementType);               

                return attrTypeDetails;
            }
            // is nullable scaler
            else if (propertyType.FullName.Contains("Nulla"))
            {
                // "Nulla" matches System.Nullable`1, and for int? the recursion returns the Int32
                // details, so the wrapper leaves no trace. When there is no underlying type, the
                // empty default details are returned.
                if (Nullable.GetUnderlyingType(propertyType) != null)
                    attrTypeDetails = Get(propertyType.GetGenericArguments().First());

                return attrTypeDetails;
            }
            // is scaler/complex                       
            else
            {
                // NotSupportedType keeps its default false here, and IsComplexObject tells callers
                // whether to walk this type's properties.
                attrTypeDetails.IsCollection = false;
                attrTypeDetails.ElementTypeName = propertyType.Name;
                attrTypeDetails.ElementType = propertyType;
                attrTypeDetails.IsComplexObject = !ScalerTypes.IsScaler(attrTypeDetails.ElementTypeName);

                return attrTypeDetails;
            }
        }
    }
}
