<?xml version="1.0" encoding="utf-8"?>
<!-- Lists every element declaration of an XSD, in document order, as a JSON array. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:xs="http://www.w3.org/2001/XMLSchema">
  <xsl:output method="text" encoding="utf-8"/>

  <xsl:template match="/">
    <xsl:text>[</xsl:text>
    <xsl:for-each select="//xs:element">
      <xsl:variable name="typeName">
        <xsl:choose>
          <xsl:when test="contains(@type, ':')"><xsl:value-of select="substring-after(@type, ':')"/></xsl:when>
          <xsl:otherwise><xsl:value-of select="@type"/></xsl:otherwise>
        </xsl:choose>
      </xsl:variable>
      <!-- the inline complex type, or the named top-level one -->
      <xsl:variable name="ct" select="xs:complexType | /xs:schema/xs:complexType[@name = $typeName]"/>
      <xsl:if test="position() &gt; 1">,</xsl:if>
      <xsl:text>{"name":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="s" select="@name"/></xsl:call-template>
      <xsl:text>,"id":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="s" select="@id"/></xsl:call-template>
      <xsl:text>,"type":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="s" select="@type"/></xsl:call-template>
      <xsl:text>,"minOccurs":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="s" select="concat(@minOccurs, substring('1', 1, not(@minOccurs)))"/></xsl:call-template>
      <xsl:text>,"maxOccurs":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="s" select="concat(@maxOccurs, substring('1', 1, not(@maxOccurs)))"/></xsl:call-template>
      <xsl:text>,"children":[</xsl:text>
      <!-- element declarations whose nearest enclosing element or complex type is $ct -->
      <xsl:for-each select="$ct//xs:element[generate-id(ancestor::*[self::xs:element or self::xs:complexType][1]) = generate-id($ct)]">
        <xsl:if test="position() &gt; 1">,</xsl:if>
        <xsl:call-template name="str"><xsl:with-param name="s" select="@name"/></xsl:call-template>
      </xsl:for-each>
      <xsl:text>]}</xsl:text>
    </xsl:for-each>
    <xsl:text>]</xsl:text>
  </xsl:template>

  <!-- A JSON string: the value quoted, with \ and " escaped. -->
  <xsl:template name="str">
    <xsl:param name="s"/>
    <xsl:text>"</xsl:text>
    <xsl:call-template name="escape"><xsl:with-param name="s" select="$s"/></xsl:call-template>
    <xsl:text>"</xsl:text>
  </xsl:template>

  <xsl:template name="escape">
    <xsl:param name="s"/>
    <xsl:choose>
      <xsl:when test="contains($s, '\')">
        <xsl:call-template name="escape-quote"><xsl:with-param name="s" select="substring-before($s, '\')"/></xsl:call-template>
        <xsl:text>\\</xsl:text>
        <xsl:call-template name="escape"><xsl:with-param name="s" select="substring-after($s, '\')"/></xsl:call-template>
      </xsl:when>
      <xsl:otherwise>
        <xsl:call-template name="escape-quote"><xsl:with-param name="s" select="$s"/></xsl:call-template>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template name="escape-quote">
    <xsl:param name="s"/>
    <xsl:choose>
      <xsl:when test="contains($s, '&quot;')">
        <xsl:value-of select="substring-before($s, '&quot;')"/>
        <xsl:text>\"</xsl:text>
        <xsl:call-template name="escape-quote"><xsl:with-param name="s" select="substring-after($s, '&quot;')"/></xsl:call-template>
      </xsl:when>
      <xsl:otherwise><xsl:value-of select="$s"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
