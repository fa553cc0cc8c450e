<?xml version="1.0" encoding="utf-8"?>
<!-- Lists every xs:keyref of an XSD with the key (or unique) it refers to, as a JSON array. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:xs="http://www.w3.org/2001/XMLSchema">
  <xsl:output method="text" encoding="utf-8"/>

  <xsl:template match="/">
    <xsl:text>[</xsl:text>
    <xsl:for-each select="//xs:keyref">
      <xsl:variable name="refer">
        <xsl:choose>
          <xsl:when test="contains(@refer, ':')"><xsl:value-of select="substring-after(@refer, ':')"/></xsl:when>
          <xsl:otherwise><xsl:value-of select="@refer"/></xsl:otherwise>
        </xsl:choose>
      </xsl:variable>
      <xsl:variable name="key" select="(//xs:key | //xs:unique)[@name = $refer][1]"/>
      <xsl:if test="position() &gt; 1">,</xsl:if>
      <xsl:text>{"keyref":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="s" select="@name"/></xsl:call-template>
      <xsl:text>,"element":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="s" select="../@name"/></xsl:call-template>
      <xsl:text>,"selector":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="s" select="xs:selector/@xpath"/></xsl:call-template>
      <xsl:text>,"field":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="s" select="xs:field/@xpath"/></xsl:call-template>
      <xsl:text>,"refer":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="s" select="$refer"/></xsl:call-template>
      <xsl:text>,"referSelector":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="s" select="$key/xs:selector/@xpath"/></xsl:call-template>
      <xsl:text>,"referField":</xsl:text>
      <xsl:call-template name="str"><xsl:with-param name="s" select="$key/xs:field/@xpath"/></xsl:call-template>
      <xsl:text>}</xsl:text>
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
